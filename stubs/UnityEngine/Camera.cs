// Stand-in for UnityEngine.Camera: no rendering; the screen/world conversions are plain orthographic math over a
// 1920x1080 screen. Camera.main is the first enabled camera tagged MainCamera.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;
        public bool orthographic { get; set; } = true;
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;

        public static Camera main
        {
            get
            {
                foreach (GameObject go in Runtime.SceneGameObjects(false))
                {
                    if (!go.CompareTag("MainCamera")) continue;
                    Camera camera = go.GetComponent<Camera>();
                    if (camera != null && camera.enabled) return camera;
                }
                return null;
            }
        }

        private float UnitsPerPixel => 2f * orthographicSize / Screen.height;

        /// <summary>
        /// This stub always uses flat orthographic math over the camera position, ignoring
        /// rotation, orthographic and fieldOfView, unlike Unity, which applies the camera's full
        /// projection.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 origin = transform.position;
            return new Vector3(
                origin.x + (position.x - Screen.width / 2f) * UnitsPerPixel,
                origin.y + (position.y - Screen.height / 2f) * UnitsPerPixel,
                origin.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 origin = transform.position;
            return new Vector3(
                (position.x - origin.x) / UnitsPerPixel + Screen.width / 2f,
                (position.y - origin.y) / UnitsPerPixel + Screen.height / 2f,
                position.z - origin.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position) => ScreenToWorldPoint(ViewportToScreenPoint(position));

        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * Screen.width, position.y * Screen.height, position.z);
    }
}

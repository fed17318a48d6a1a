// Stand-in for UnityEngine.Camera: no rendering; the screen/world conversions are plain orthographic math over a
// 1920x1080 screen. Camera.main is the first enabled camera tagged MainCamera.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;
        public bool orthographic { get; set; } = true;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Color backgroundColor { get; set; } = Color.black;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.SolidColor;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)Screen.width / Screen.height;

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

        public static Camera current => main;

        public static Camera[] allCameras
        {
            get
            {
                var result = new List<Camera>();
                foreach (Camera camera in Runtime.FindObjects<Camera>(false))
                {
                    if (camera.enabled) result.Add(camera);
                }
                return result.ToArray();
            }
        }

        public static int allCamerasCount => allCameras.Length;

        private float UnitsPerPixel => 2f * orthographicSize / Screen.height;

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

        public Vector3 WorldToViewportPoint(Vector3 position) => ScreenToViewportPoint(WorldToScreenPoint(position));

        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * Screen.width, position.y * Screen.height, position.z);

        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / Screen.width, position.y / Screen.height, position.z);
    }
}

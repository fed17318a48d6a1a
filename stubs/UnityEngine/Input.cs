// Stand-in for UnityEngine.Input (the legacy input manager): keys, mouse buttons, pointer and scroll, fed by StandIn.Device.
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Answers input queries from Device state; GetAxis skips Unity's smoothing, and Mouse X and
    /// Mouse Y always give 0, not pointer motion.
    /// </summary>
    public static class Input
    {
        public static Vector3 mousePosition => Device.PointerScreenPosition;

        public static Vector2 mouseScrollDelta => Device.ScrollDelta;

        public static bool GetKey(KeyCode key) => Device.IsHeld(key);

        public static bool GetKeyDown(KeyCode key) => Device.WentDown(key);

        public static bool GetMouseButton(int button) => Device.IsHeld(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => Device.WentDown(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) => Device.WentUp(KeyCode.Mouse0 + button);

        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal":
                    return (Device.IsHeld(KeyCode.D) || Device.IsHeld(KeyCode.RightArrow) ? 1f : 0f)
                        - (Device.IsHeld(KeyCode.A) || Device.IsHeld(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical":
                    return (Device.IsHeld(KeyCode.W) || Device.IsHeld(KeyCode.UpArrow) ? 1f : 0f)
                        - (Device.IsHeld(KeyCode.S) || Device.IsHeld(KeyCode.DownArrow) ? 1f : 0f);
                case "Mouse ScrollWheel":
                    return Device.ScrollDelta.y * 0.1f;
                case "Mouse X":
                case "Mouse Y":
                    return 0f;
                default:
                    return 0f;
            }
        }
    }
}

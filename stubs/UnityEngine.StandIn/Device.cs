// Stand-in for the player's devices (keyboard, mouse and screen): what the device commands press, point at and type,
// held per frame the way Unity reports it (down this frame, held, up this frame).
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    public static partial class Device
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        private static readonly List<KeyCode> s_PendingDown = new List<KeyCode>();
        private static readonly List<KeyCode> s_PendingUp = new List<KeyCode>();
        private static string s_PendingText = string.Empty;
        private static Vector2 s_PendingScroll;

        /// <summary>The pointer in screen pixels (0,0 bottom left of the 1920x1080 screen).</summary>
        public static Vector2 PointerScreenPosition { get; set; } = new Vector2(960f, 540f);

        /// <summary>The mouse wheel: what it turned this frame.</summary>
        public static Vector2 ScrollDelta { get; private set; }

        /// <summary>The characters typed this frame.</summary>
        public static string InputString { get; private set; } = string.Empty;

        public static bool IsHeld(KeyCode key) => s_Held.Contains(key);
        public static bool WentDown(KeyCode key) => s_Down.Contains(key);
        public static bool WentUp(KeyCode key) => s_Up.Contains(key);

        /// <summary>The keys that went down this frame (IMGUI's key events).</summary>
        public static IEnumerable<KeyCode> DownThisFrame => s_Down;

        /// <summary>Keys go down at the start of the next frame.</summary>
        public static void Press(KeyCode key)
        {
            s_PendingDown.Add(key);
        }

        /// <summary>Keys go up at the start of the next frame.</summary>
        public static void Release(KeyCode key)
        {
            s_PendingUp.Add(key);
        }

        /// <summary>Characters arrive in InputString at the start of the next frame.</summary>
        public static void QueueText(string text)
        {
            s_PendingText += text;
        }

        /// <summary>The wheel turns at the start of the next frame, for that frame.</summary>
        public static void Scroll(float dy)
        {
            s_PendingScroll.y += dy;
        }

        /// <summary>The pointer at a world position, through the main camera (the world itself where there is none).</summary>
        public static void PointAtWorld(Vector2 world)
        {
            Camera camera = Camera.main;
            PointerScreenPosition = camera != null ? (Vector2)camera.WorldToScreenPoint(world) : world;
        }

        internal static void OnBeginFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            foreach (KeyCode key in s_PendingUp)
            {
                if (s_Held.Remove(key)) s_Up.Add(key);
            }
            s_PendingUp.Clear();
            foreach (KeyCode key in s_PendingDown)
            {
                if (s_Held.Add(key)) s_Down.Add(key);
            }
            s_PendingDown.Clear();
            InputString = s_PendingText;
            s_PendingText = string.Empty;
            ScrollDelta = s_PendingScroll;
            s_PendingScroll = Vector2.zero;
        }

        internal static void Clear()
        {
            s_Held.Clear();
            s_Down.Clear();
            s_Up.Clear();
            s_PendingDown.Clear();
            s_PendingUp.Clear();
            s_PendingText = string.Empty;
            InputString = string.Empty;
            s_PendingScroll = Vector2.zero;
            ScrollDelta = Vector2.zero;
            PointerScreenPosition = new Vector2(960f, 540f);
        }
    }
}

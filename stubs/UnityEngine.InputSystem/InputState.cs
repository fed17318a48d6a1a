// Stand-in for UnityEngine.InputSystem.LowLevel.InputState: the per-frame input update (device timestamps, mouse delta, rebinding) and control paths.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        internal static readonly Keyboard s_Keyboard = new Keyboard();
        internal static readonly Mouse s_Mouse = new Mouse();
        internal static readonly List<InputActionRebindingExtensions.RebindingOperation> s_Rebinds =
            new List<InputActionRebindingExtensions.RebindingOperation>();
        internal static Vector2 s_MouseDelta;
        private static Vector2 s_LastPointer = Device.PointerScreenPosition;

        static InputState()
        {
            Runtime.BeginFrame += Update;
            Runtime.Cleared += Reset;
        }

        /// <summary>Runs after the device stand-in took this frame's keys: what changed, then the rebinding in progress.</summary>
        private static void Update()
        {
            Vector2 pointer = Device.PointerScreenPosition;
            // The delta here is only the change in pointer position since the last frame, whereas
            // Unity reports the motion the mouse itself sends, which can differ, for example with
            // the cursor held at a screen edge.
            s_MouseDelta = pointer - s_LastPointer;
            s_LastPointer = pointer;
            MarkUpdated(s_Keyboard, false);
            MarkUpdated(s_Mouse, s_MouseDelta != Vector2.zero || Device.ScrollDelta != Vector2.zero);
            foreach (InputActionRebindingExtensions.RebindingOperation operation in s_Rebinds.ToArray())
            {
                if (s_Rebinds.Contains(operation)) operation.Update();
            }
        }

        private static void MarkUpdated(InputDevice device, bool changed)
        {
            foreach (InputControl control in device.m_Children)
            {
                if (control is ButtonControl button && (Device.WentDown(button.m_Key) || Device.WentUp(button.m_Key))) changed = true;
            }
            if (!changed) return;
            device.m_UpdatedFrame = Time.frameCount;
            device.m_LastUpdateTime = Time.realtimeSinceStartupAsDouble;
        }

        private static void Reset()
        {
            s_Rebinds.Clear();
            s_MouseDelta = Vector2.zero;
            s_LastPointer = Device.PointerScreenPosition;
            foreach (InputDevice device in new InputDevice[] { s_Keyboard, s_Mouse })
            {
                device.m_UpdatedFrame = -1;
                device.m_LastUpdateTime = 0.0;
            }
        }

        /// <summary>The keyboard or mouse button for a KeyCode (null for keys no control has).</summary>
        internal static ButtonControl FindButton(KeyCode key)
        {
            foreach (InputDevice device in new InputDevice[] { s_Keyboard, s_Mouse })
            {
                foreach (InputControl control in device.m_Children)
                {
                    if (control is ButtonControl button && button.m_Key == key) return button;
                }
            }
            return null;
        }

        /// <summary>The control a binding path such as "&lt;Keyboard&gt;/q" or "&lt;Mouse&gt;/leftButton" names (null for gamepads and unknown names).</summary>
        internal static InputControl FindControl(string path)
        {
            if (!Parse(path, out InputDevice device, out string[] parts) || device == null || parts.Length == 0) return null;
            InputControl control = device;
            foreach (string part in parts)
            {
                control = control?.Child(part);
            }
            return control;
        }

        /// <summary>Whether a control lies at or below a path ("&lt;Keyboard&gt;" matches every key; "&lt;Pointer&gt;" is the mouse).</summary>
        internal static bool Matches(string path, InputControl control)
        {
            if (!Parse(path, out InputDevice device, out string[] parts) || device != control.device) return false;
            List<string> names = NamesOf(control);
            if (parts.Length > names.Count) return false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (!string.Equals(parts[i], names[i], StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        internal static string PathOf(InputControl control) => $"<{control.device.layout}>/{string.Join("/", NamesOf(control))}";

        /// <summary>A readable name for a path no connected control has: "&lt;Gamepad&gt;/buttonSouth" gives "Button South".</summary>
        internal static string HumanReadable(string path)
        {
            int end = path.IndexOf('>');
            var words = new List<string>();
            foreach (string part in path.Substring(end + 1).Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var word = new System.Text.StringBuilder();
                foreach (char c in part)
                {
                    if (char.IsUpper(c) && word.Length > 0) word.Append(' ');
                    word.Append(word.Length == 0 ? char.ToUpperInvariant(c) : c);
                }
                words.Add(word.ToString());
            }
            return string.Join(" ", words);
        }

        private static List<string> NamesOf(InputControl control)
        {
            var names = new List<string>();
            for (InputControl current = control; current.parent != null; current = current.parent) names.Insert(0, current.name);
            return names;
        }

        private static bool Parse(string path, out InputDevice device, out string[] parts)
        {
            device = null;
            parts = null;
            if (string.IsNullOrEmpty(path) || path[0] != '<') return false;
            int end = path.IndexOf('>');
            if (end < 0) return false;
            string layout = path.Substring(1, end - 1);
            if (string.Equals(layout, "Keyboard", StringComparison.OrdinalIgnoreCase)) device = s_Keyboard;
            else if (string.Equals(layout, "Mouse", StringComparison.OrdinalIgnoreCase) || string.Equals(layout, "Pointer", StringComparison.OrdinalIgnoreCase)) device = s_Mouse;
            parts = path.Substring(end + 1).Split('/', StringSplitOptions.RemoveEmptyEntries);
            return true;
        }
    }
}

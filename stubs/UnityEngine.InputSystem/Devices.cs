// Stand-in for the Input System's controls and devices: the keyboard and the mouse read the device stand-in; no gamepad is ever connected.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        internal readonly string m_DisplayName;

        internal InputControl(string name, string displayName)
        {
            this.name = name;
            m_DisplayName = displayName;
        }

        public string name { get; }

        public InputControl parent { get; private set; }

        public InputDevice device => parent == null ? (InputDevice)this : parent.device;

        /// <summary>The control's value (a float or a Vector2) and its magnitude, as an action reads them.</summary>
        internal virtual object ReadValueAsObject() => null;

        internal virtual float EvaluateMagnitude() => 0f;

        internal T Add<T>(T child) where T : InputControl
        {
            child.parent = this;
            m_Children.Add(child);
            return child;
        }

        internal InputControl Child(string childName)
        {
            return m_Children.Find(c => string.Equals(c.name, childName, System.StringComparison.OrdinalIgnoreCase));
        }

        private void CollectControls(List<InputControl> result)
        {
            foreach (InputControl child in m_Children)
            {
                result.Add(child);
                child.CollectControls(result);
            }
        }

        internal List<InputControl> Descendants()
        {
            var result = new List<InputControl>();
            CollectControls(result);
            return result;
        }
    }

    public class InputDevice : InputControl
    {
        internal int m_UpdatedFrame = -1;
        internal double m_LastUpdateTime;

        internal InputDevice(string layout) : base(layout, layout)
        {
            this.layout = layout;
        }

        public string layout { get; }

        /// <summary>True when a key, button, the pointer or the wheel of this device changed this frame.</summary>
        public bool wasUpdatedThisFrame => m_UpdatedFrame == Time.frameCount;

        public double lastUpdateTime => m_LastUpdateTime;

        public ReadOnlyArray<InputControl> allControls => new ReadOnlyArray<InputControl>(Descendants().ToArray());
    }

    public class Keyboard : InputDevice
    {
        /// <summary>Control name, KeyCode and display name of each key.</summary>
        private static readonly (string name, KeyCode key, string display)[] Keys =
        {
            ("space", KeyCode.Space, "Space"), ("enter", KeyCode.Return, "Enter"), ("tab", KeyCode.Tab, "Tab"),
            ("backquote", KeyCode.BackQuote, "`"), ("quote", KeyCode.Quote, "'"), ("semicolon", KeyCode.Semicolon, ";"),
            ("comma", KeyCode.Comma, ","), ("period", KeyCode.Period, "."), ("slash", KeyCode.Slash, "/"),
            ("backslash", KeyCode.Backslash, "\\"), ("leftBracket", KeyCode.LeftBracket, "["), ("rightBracket", KeyCode.RightBracket, "]"),
            ("minus", KeyCode.Minus, "-"), ("equals", KeyCode.Equals, "="),
            ("leftShift", KeyCode.LeftShift, "Left Shift"), ("rightShift", KeyCode.RightShift, "Right Shift"),
            ("leftAlt", KeyCode.LeftAlt, "Left Alt"), ("rightAlt", KeyCode.RightAlt, "Right Alt"),
            ("leftCtrl", KeyCode.LeftControl, "Left Ctrl"), ("rightCtrl", KeyCode.RightControl, "Right Ctrl"),
            ("leftMeta", KeyCode.LeftCommand, "Left System"), ("rightMeta", KeyCode.RightCommand, "Right System"),
            ("escape", KeyCode.Escape, "Esc"), ("leftArrow", KeyCode.LeftArrow, "Left Arrow"), ("rightArrow", KeyCode.RightArrow, "Right Arrow"),
            ("upArrow", KeyCode.UpArrow, "Up Arrow"), ("downArrow", KeyCode.DownArrow, "Down Arrow"),
            ("backspace", KeyCode.Backspace, "Backspace"), ("pageDown", KeyCode.PageDown, "Page Down"), ("pageUp", KeyCode.PageUp, "Page Up"),
            ("home", KeyCode.Home, "Home"), ("end", KeyCode.End, "End"), ("insert", KeyCode.Insert, "Insert"), ("delete", KeyCode.Delete, "Delete"),
            ("capsLock", KeyCode.CapsLock, "Caps Lock"), ("numLock", KeyCode.Numlock, "Num Lock"), ("scrollLock", KeyCode.ScrollLock, "Scroll Lock"),
            ("pause", KeyCode.Pause, "Pause"), ("numpadEnter", KeyCode.KeypadEnter, "Numpad Enter"),
            ("numpadDivide", KeyCode.KeypadDivide, "Numpad /"), ("numpadMultiply", KeyCode.KeypadMultiply, "Numpad *"),
            ("numpadPlus", KeyCode.KeypadPlus, "Numpad +"), ("numpadMinus", KeyCode.KeypadMinus, "Numpad -"),
            ("numpadPeriod", KeyCode.KeypadPeriod, "Numpad ."), ("numpadEquals", KeyCode.KeypadEquals, "Numpad =")
        };

        public static Keyboard current => InputState.s_Keyboard;

        /// <summary>
        /// Only the listed keys, the letters, the digits, numpad 0–9 and F1–F12 are built, so paths
        /// to Unity keyboard controls such as anyKey, printScreen or contextMenu resolve to null
        /// here, where Unity has them.
        /// </summary>
        internal Keyboard() : base("Keyboard")
        {
            foreach ((string name, KeyCode key, string display) in Keys) Add(new ButtonControl(name, display, key));
            for (char c = 'a'; c <= 'z'; c++)
            {
                Add(new ButtonControl(c.ToString(), char.ToUpperInvariant(c).ToString(), KeyCode.A + (c - 'a')));
            }
            for (int i = 0; i <= 9; i++)
            {
                Add(new ButtonControl(i.ToString(), i.ToString(), KeyCode.Alpha0 + i));
                Add(new ButtonControl("numpad" + i, "Numpad " + i, KeyCode.Keypad0 + i));
            }
            for (int i = 1; i <= 12; i++) Add(new ButtonControl("f" + i, "F" + i, KeyCode.F1 + (i - 1)));
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current => InputState.s_Mouse;

        /// <summary>
        /// Unity's mouse also exposes delta as a property and has pointer controls such as press
        /// and clickCount; here delta is only a child reached by path, and those other controls are
        /// absent.
        /// </summary>
        internal Mouse() : base("Mouse")
        {
            position = Add(new Vector2Control("position", "Position", () => Device.PointerScreenPosition));
            Add(new Vector2Control("delta", "Delta", () => InputState.s_MouseDelta));
            scroll = Add(new Vector2Control("scroll", "Scroll", () => Device.ScrollDelta));
            leftButton = Add(new ButtonControl("leftButton", "Left Button", KeyCode.Mouse0));
            rightButton = Add(new ButtonControl("rightButton", "Right Button", KeyCode.Mouse1));
            middleButton = Add(new ButtonControl("middleButton", "Middle Button", KeyCode.Mouse2));
            Add(new ButtonControl("backButton", "Back", KeyCode.Mouse3));
            Add(new ButtonControl("forwardButton", "Forward", KeyCode.Mouse4));
        }

        public Vector2Control position { get; }

        public Vector2Control scroll { get; }

        public ButtonControl leftButton { get; }

        public ButtonControl rightButton { get; }

        public ButtonControl middleButton { get; }
    }

    /// <summary>No gamepad is ever connected: current is null.</summary>
    public class Gamepad : InputDevice
    {
        private Gamepad() : base("Gamepad")
        {
            leftStick = Add(new StickControl("leftStick", "Left Stick"));
            rightStick = Add(new StickControl("rightStick", "Right Stick"));
        }

        /// <summary>
        /// Always null, since the constructor is private and no gamepad is ever made; in Unity,
        /// current is the last used connected gamepad and is null only when none is connected.
        /// </summary>
        public static Gamepad current => null;

        public StickControl leftStick { get; }

        public StickControl rightStick { get; }
    }
}

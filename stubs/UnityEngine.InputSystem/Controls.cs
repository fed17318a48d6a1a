// Stand-in for UnityEngine.InputSystem.Controls: buttons read a key or mouse button of the device stand-in, vector controls read a value.
using System;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal readonly KeyCode m_Key;

        internal ButtonControl(string name, string displayName, KeyCode key) : base(name, displayName)
        {
            m_Key = key;
        }

        public bool wasPressedThisFrame => Device.WentDown(m_Key);

        public bool IsPressed() => Device.IsHeld(m_Key);

        internal override object ReadValueAsObject() => EvaluateMagnitude();

        internal override float EvaluateMagnitude() => IsPressed() ? 1f : 0f;
    }

    public class Vector2Control : InputControl
    {
        private readonly Func<Vector2> m_Read;

        internal Vector2Control(string name, string displayName, Func<Vector2> read) : base(name, displayName)
        {
            m_Read = read;
        }

        public Vector2 ReadValue() => m_Read();

        internal override object ReadValueAsObject() => ReadValue();

        internal override float EvaluateMagnitude() => ReadValue().magnitude;
    }

    /// <summary>A gamepad stick; no gamepad is connected, so it rests at zero.</summary>
    public class StickControl : Vector2Control
    {
        internal StickControl(string name, string displayName) : base(name, displayName, () => Vector2.zero)
        {
        }
    }
}

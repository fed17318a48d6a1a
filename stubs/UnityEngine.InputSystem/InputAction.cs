// Stand-in for UnityEngine.InputSystem actions and bindings: an action reads the controls its (overridden) binding paths name, frame by frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Composites;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button
    }

    public struct InputBinding
    {
        internal string m_Path;
        internal string m_OverridePath;
        internal string m_Name;
        internal bool m_IsComposite;
        internal bool m_IsPartOfComposite;

        /// <summary>The override when one is applied, else the path.</summary>
        public string effectivePath => m_OverridePath ?? m_Path;
    }

    public class InputAction
    {
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        private bool m_Enabled;
        private int m_EnabledFrame;

        /// <summary>
        /// The name and type are ignored and not kept, unlike Unity, where the action stores both
        /// as its name and type.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            if (binding != null) this.AddBinding(binding);
        }

        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(m_Bindings.ToArray());

        public bool enabled => m_Enabled;

        public void Enable()
        {
            if (m_Enabled) return;
            m_Enabled = true;
            m_EnabledFrame = Time.frameCount;
        }

        public void Disable() => m_Enabled = false;

        public void Dispose() => Disable();

        /// <summary>The value of the most actuated binding (a composite counts as one): a Vector2 for vector controls and composites, a float for buttons.</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!m_Enabled) return default;
            object best = null;
            float bestMagnitude = -1f;
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                InputBinding binding = m_Bindings[i];
                if (binding.m_IsPartOfComposite) continue;
                object value;
                float magnitude;
                if (binding.m_IsComposite)
                {
                    Vector2 vector = Vector2Composite.Read(m_Bindings, i);
                    value = vector;
                    magnitude = vector.magnitude;
                }
                else
                {
                    InputControl control = InputState.FindControl(binding.effectivePath);
                    if (control == null) continue;
                    value = control.ReadValueAsObject();
                    magnitude = control.EvaluateMagnitude();
                }
                if (magnitude > bestMagnitude)
                {
                    best = value;
                    bestMagnitude = magnitude;
                }
            }
            // A stored value of another type gives default here, where Unity throws.
            return best is TValue result ? result : default;
        }

        /// <summary>
        /// Only bound keys and mouse buttons count here, composite parts included; Unity's
        /// IsPressed also counts any other bound control actuated past its press point.
        /// </summary>
        public bool IsPressed()
        {
            if (!m_Enabled) return false;
            foreach (KeyCode key in BoundKeys())
            {
                if (Device.IsHeld(key)) return true;
            }
            return false;
        }

        /// <summary>The action went from released to pressed this frame (a press before the action was enabled this frame doesn't count).</summary>
        public bool WasPressedThisFrame() => Live && !WasPressedBeforeThisFrame() && AnyWentDown();

        public bool WasReleasedThisFrame() => Live && WasPressedBeforeThisFrame() && !IsPressed();

        private bool Live => m_Enabled && Time.frameCount > m_EnabledFrame;

        private bool WasPressedBeforeThisFrame()
        {
            foreach (KeyCode key in BoundKeys())
            {
                if ((Device.IsHeld(key) && !Device.WentDown(key)) || Device.WentUp(key)) return true;
            }
            return false;
        }

        private bool AnyWentDown()
        {
            foreach (KeyCode key in BoundKeys())
            {
                if (Device.WentDown(key)) return true;
            }
            return false;
        }

        /// <summary>The keys and mouse buttons the bindings (and composite parts) resolve to.</summary>
        private List<KeyCode> BoundKeys()
        {
            var keys = new List<KeyCode>();
            foreach (InputBinding binding in m_Bindings)
            {
                if (!binding.m_IsComposite && InputState.FindControl(binding.effectivePath) is ButtonControl button) keys.Add(button.m_Key);
            }
            return keys;
        }
    }

    public static class InputActionSetupExtensions
    {
        /// <summary>
        /// The groups argument is ignored, unlike Unity, which stores it as the binding's groups,
        /// and nothing is returned where Unity returns a binding syntax.
        /// </summary>
        public static void AddBinding(this InputAction action, string path, string groups = null)
        {
            action.m_Bindings.Add(new InputBinding { m_Path = path });
        }

        /// <summary>Adds a composite ("2DVector"); its parts follow it in the bindings.</summary>
        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            action.m_Bindings.Add(new InputBinding { m_Path = composite, m_IsComposite = true });
            return new CompositeSyntax(action);
        }

        public struct CompositeSyntax
        {
            private readonly InputAction m_Action;

            internal CompositeSyntax(InputAction action)
            {
                m_Action = action;
            }

            public CompositeSyntax With(string name, string binding)
            {
                m_Action.m_Bindings.Add(new InputBinding { m_Path = binding, m_Name = name, m_IsPartOfComposite = true });
                return this;
            }
        }
    }
}

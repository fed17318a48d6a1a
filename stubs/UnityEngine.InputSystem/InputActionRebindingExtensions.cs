// Stand-in for UnityEngine.InputSystem.InputActionRebindingExtensions: binding overrides, display strings, and interactive rebinding fed by the device stand-in.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        /// <summary>The bound control's readable name ("Q", "Esc", "Left Button").</summary>
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            string path = action.m_Bindings[bindingIndex].effectivePath;
            if (string.IsNullOrEmpty(path)) return string.Empty;
            // A composite's own binding falls to HumanReadable here, so "2DVector" gives "2D
            // Vector", whereas Unity joins the display strings of the composite's parts.
            InputControl control = InputState.FindControl(path);
            return control != null ? control.m_DisplayName : InputState.HumanReadable(path);
        }

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            InputBinding binding = action.m_Bindings[bindingIndex];
            binding.m_OverridePath = path;
            action.m_Bindings[bindingIndex] = binding;
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) => action.ApplyBindingOverride(bindingIndex, null);

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex)
        {
            return new RebindingOperation(action, bindingIndex);
        }

        /// <summary>Once started, waits for a key or mouse button to go down: the cancel control cancels, a control that passes the filters is selected.</summary>
        public sealed class RebindingOperation
        {
            private readonly InputAction m_Action;
            private readonly int m_BindingIndex;
            private readonly List<string> m_Excluded = new List<string>();
            private readonly List<string> m_Included = new List<string>();
            private string m_CancelPath;
            private float m_Timeout;
            private float m_StartTime;
            private Action<RebindingOperation> m_OnPotentialMatch;
            private Action<RebindingOperation> m_OnCancel;
            private Action<RebindingOperation> m_OnComplete;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                m_Action = action;
                m_BindingIndex = bindingIndex;
            }

            public InputControl selectedControl { get; private set; }

            public RebindingOperation WithControlsExcluding(string path)
            {
                m_Excluded.Add(path);
                return this;
            }

            public RebindingOperation WithControlsHavingToMatchPath(string path)
            {
                m_Included.Add(path);
                return this;
            }

            public RebindingOperation WithCancelingThrough(string path)
            {
                m_CancelPath = path;
                return this;
            }

            /// <summary>Cancels when no control was pressed that long (unscaled seconds) after Start.</summary>
            public RebindingOperation WithTimeout(float timeInSeconds)
            {
                m_Timeout = timeInSeconds;
                return this;
            }

            /// <summary>The action being rebound is disabled by its caller, so there is nothing more to suppress.</summary>
            public RebindingOperation WithActionEventNotificationsBeingSuppressed() => this;

            public RebindingOperation OnPotentialMatch(Action<RebindingOperation> callback)
            {
                m_OnPotentialMatch = callback;
                return this;
            }

            public RebindingOperation OnCancel(Action<RebindingOperation> callback)
            {
                m_OnCancel = callback;
                return this;
            }

            public RebindingOperation OnComplete(Action<RebindingOperation> callback)
            {
                m_OnComplete = callback;
                return this;
            }

            public RebindingOperation Start()
            {
                m_StartTime = Time.realtimeSinceStartup;
                if (!InputState.s_Rebinds.Contains(this)) InputState.s_Rebinds.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!InputState.s_Rebinds.Remove(this)) return;
                m_OnCancel?.Invoke(this);
            }

            /// <summary>Overrides the target binding with the selected control, then calls OnComplete.</summary>
            public void Complete()
            {
                if (!InputState.s_Rebinds.Remove(this)) return;
                if (selectedControl != null) m_Action.ApplyBindingOverride(m_BindingIndex, InputState.PathOf(selectedControl));
                m_OnComplete?.Invoke(this);
            }

            public void Dispose() => InputState.s_Rebinds.Remove(this);

            /// <summary>Once a frame while started: the first key or button that went down this frame.</summary>
            internal void Update()
            {
                // Only keys and mouse buttons can be chosen, and the first one that passes the
                // filters decides at once; Unity's operation also weighs axes, sticks and pointer
                // motion by how far they are actuated.
                foreach (KeyCode key in new List<KeyCode>(Device.DownThisFrame))
                {
                    ButtonControl control = InputState.FindButton(key);
                    if (control == null) continue;
                    if (m_CancelPath != null && InputState.Matches(m_CancelPath, control))
                    {
                        Cancel();
                        return;
                    }
                    if (m_Excluded.Exists(path => InputState.Matches(path, control))) continue;
                    if (m_Included.Count > 0 && !m_Included.Exists(path => InputState.Matches(path, control))) continue;
                    selectedControl = control;
                    if (m_OnPotentialMatch != null) m_OnPotentialMatch(this);
                    else Complete();
                    return;
                }
                if (m_Timeout > 0f && Time.realtimeSinceStartup - m_StartTime >= m_Timeout) Cancel();
            }
        }
    }
}

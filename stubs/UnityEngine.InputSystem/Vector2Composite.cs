// Stand-in for UnityEngine.InputSystem.Composites.Vector2Composite: the "2DVector" composite's up/down/left/right parts as a normalized Vector2.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem.Composites
{
    public class Vector2Composite
    {
        /// <summary>The value of the composite at the given index, from the part bindings that follow it.</summary>
        internal static Vector2 Read(List<InputBinding> bindings, int compositeIndex)
        {
            float up = 0f, down = 0f, left = 0f, right = 0f;
            for (int i = compositeIndex + 1; i < bindings.Count && bindings[i].m_IsPartOfComposite; i++)
            {
                InputControl control = InputState.FindControl(bindings[i].effectivePath);
                float value = control != null ? control.EvaluateMagnitude() : 0f;
                switch (bindings[i].m_Name.ToLowerInvariant())
                {
                    case "up": up = Math.Max(up, value); break;
                    case "down": down = Math.Max(down, value); break;
                    case "left": left = Math.Max(left, value); break;
                    case "right": right = Math.Max(right, value); break;
                }
            }
            var vector = new Vector2(right - left, up - down);
            return vector == Vector2.zero ? vector : vector.normalized;
        }
    }
}

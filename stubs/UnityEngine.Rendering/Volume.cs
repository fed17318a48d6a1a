// Stand-in for URP volumes, 2D lights, vignette and camera data (UnityEngine.Rendering[.Universal]): nothing is rendered; the values are kept.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public float weight = 1f;

        /// <summary>
        /// This is a plain property here. Unity's profile getter instead returns a per-volume copy
        /// of the shared profile, and no such copy is made in this stub.
        /// </summary>
        public VolumeProfile profile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent candidate in components)
            {
                if (candidate != null && candidate.GetType() == typeof(T))
                {
                    component = (T)candidate;
                    return true;
                }
            }
            component = null;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
    }

    /// <summary>
    /// There is no overrideState here, unlike Unity, where a parameter's value only takes effect
    /// when its override is on.
    /// </summary>
    [Serializable]
    public class VolumeParameter<T>
    {
        [SerializeField] protected T m_Value;

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }
    }

    [Serializable]
    public class ClampedFloatParameter : VolumeParameter<float>
    {
        private readonly float m_Min;
        private readonly float m_Max;

        public ClampedFloatParameter(float value, float min, float max)
        {
            m_Min = min;
            m_Max = max;
            m_Value = value;
        }

        public override float value
        {
            get => m_Value;
            set => m_Value = Mathf.Clamp(value, m_Min, m_Max);
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class Light2D : MonoBehaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added on first use as URP does.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            GameObject go = camera.gameObject;
            return go.GetComponent<UniversalAdditionalCameraData>() ?? go.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}

// Stand-in for UnityEngine.AnimationCurve, Keyframe and Gradient: evaluated for real (Hermite curves, keyed gradients).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        /// <summary>
        /// This stub has no weightedMode, inWeight or outWeight as Unity's Keyframe does, so curves
        /// are shaped by tangents alone.
        /// </summary>
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = keys != null ? (Keyframe[])keys.Clone() : new Keyframe[0];
            Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time));
        }
        public AnimationCurve() : this(new Keyframe[0]) { }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set
            {
                m_Keys = value != null ? (Keyframe[])value.Clone() : new Keyframe[0];
                Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time));
            }
        }
        public int length => m_Keys.Length;
        public Keyframe this[int index] => m_Keys[index];

        public float Evaluate(float time)
        {
            if (m_Keys == null || m_Keys.Length == 0) return 0f;
            if (m_Keys.Length == 1) return m_Keys[0].value;
            Keyframe first = m_Keys[0], last = m_Keys[m_Keys.Length - 1];
            // Times outside the keys always clamp to the end values in this stub, which has no
            // preWrapMode or postWrapMode as Unity's AnimationCurve does.
            if (time <= first.time) return first.value;
            if (time >= last.time) return last.value;
            for (int i = 0; i < m_Keys.Length - 1; i++)
            {
                Keyframe a = m_Keys[i], b = m_Keys[i + 1];
                if (time < a.time || time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt;
                float t2 = t * t, t3 = t2 * t;
                float h00 = 2f * t3 - 3f * t2 + 1f, h10 = t3 - 2f * t2 + t;
                float h01 = -2f * t3 + 3f * t2, h11 = t3 - t2;
                return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
            }
            return last.value;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode
    {
        Blend,
        Fixed,
        PerceptualBlend
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode = GradientMode.Blend;

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_ColorKeys.Clone(); set => m_ColorKeys = Sorted(value); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_AlphaKeys.Clone(); set => m_AlphaKeys = Sorted(value); }

        /// <summary>
        /// This stub takes any number of keys, unlike Unity, which allows at most eight colour keys
        /// and eight alpha keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = Sorted(colorKeys);
            m_AlphaKeys = Sorted(alphaKeys);
        }

        public Color Evaluate(float time)
        {
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        private Color EvaluateColor(float time)
        {
            if (m_ColorKeys.Length == 0) return Color.white;
            if (time <= m_ColorKeys[0].time) return m_ColorKeys[0].color;
            for (int i = 0; i < m_ColorKeys.Length - 1; i++)
            {
                GradientColorKey a = m_ColorKeys[i], b = m_ColorKeys[i + 1];
                if (time <= b.time)
                {
                    if (mode == GradientMode.Fixed) return b.color;
                    // PerceptualBlend falls through to this plain linear blend in this stub,
                    // unlike Unity, which blends that mode in a perceptual colour space.
                    return Color.Lerp(a.color, b.color, Mathf.InverseLerp(a.time, b.time, time));
                }
            }
            return m_ColorKeys[m_ColorKeys.Length - 1].color;
        }

        private float EvaluateAlpha(float time)
        {
            if (m_AlphaKeys.Length == 0) return 1f;
            if (time <= m_AlphaKeys[0].time) return m_AlphaKeys[0].alpha;
            for (int i = 0; i < m_AlphaKeys.Length - 1; i++)
            {
                GradientAlphaKey a = m_AlphaKeys[i], b = m_AlphaKeys[i + 1];
                if (time <= b.time)
                {
                    if (mode == GradientMode.Fixed) return b.alpha;
                    return Mathf.Lerp(a.alpha, b.alpha, Mathf.InverseLerp(a.time, b.time, time));
                }
            }
            return m_AlphaKeys[m_AlphaKeys.Length - 1].alpha;
        }

        private static GradientColorKey[] Sorted(GradientColorKey[] keys)
        {
            var copy = keys != null ? (GradientColorKey[])keys.Clone() : new GradientColorKey[0];
            Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
            return copy;
        }
        private static GradientAlphaKey[] Sorted(GradientAlphaKey[] keys)
        {
            var copy = keys != null ? (GradientAlphaKey[])keys.Clone() : new GradientAlphaKey[0];
            Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
            return copy;
        }
    }
}

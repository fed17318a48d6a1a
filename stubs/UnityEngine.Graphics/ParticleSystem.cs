// Stand-in for UnityEngine.ParticleSystem: nothing is simulated; it keeps whether it plays and its main module settings (modules write through, as in Unity).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public sealed class ParticleSystem : Component
    {
        private bool m_IsPlaying;
        private bool m_IsEmitting;
        private MinMaxGradient m_StartColor = Color.white;
        private MinMaxCurve m_StartSize = 1f;
        private MinMaxCurve m_StartLifetime = 5f;

        public MainModule main => new MainModule(this);

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.m_IsPlaying = true;
                system.m_IsEmitting = true;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>Stops emitting; nothing is simulated, so no particles remain with either behaviour.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.m_IsEmitting = false;
                system.m_IsPlaying = false;
            }
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system) { m_System = system; }

            public MinMaxGradient startColor
            {
                get => m_System.m_StartColor;
                set => m_System.m_StartColor = value;
            }

            public MinMaxCurve startSize
            {
                get => m_System.m_StartSize;
                set => m_System.m_StartSize = value;
            }

            public MinMaxCurve startLifetime
            {
                get => m_System.m_StartLifetime;
                set => m_System.m_StartLifetime = value;
            }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private float m_ConstantMax;

            public MinMaxCurve(float constant) { m_ConstantMax = constant; }

            public float constantMax => m_ConstantMax;

            /// <summary>
            /// Only the constant mode exists here. In Unity, a MinMaxCurve can also hold a curve or
            /// two constants, and this stub cannot represent those.
            /// </summary>
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private Color m_ColorMax;

            public MinMaxGradient(Color color) { m_ColorMax = color; }

            public Color color => m_ColorMax;

            /// <summary>
            /// Only a single colour exists here. In Unity, a MinMaxGradient can also hold gradients
            /// or two colours.
            /// </summary>
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}

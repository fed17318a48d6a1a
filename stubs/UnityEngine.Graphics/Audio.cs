// Stand-in for UnityEngine.AudioSource and AudioClip: no sound card; a source keeps its settings and plays in unscaled time, so isPlaying and time follow the clip length and pitch; Play prints the clip it starts.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : AudioResource
    {
        private int m_Samples;
        private int m_Frequency;

        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        /// <summary>A clip of lengthSamples samples at frequency Hz (silent: no sample data is kept).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private AudioClip m_Clip;
        private bool m_LoopsForever;
        private bool m_Started;
        private bool m_Paused;
        private float m_Position;
        private float m_SyncedAt;
        private float m_OneShotUntil;
        private float m_Volume = 1f;
        private float m_Pitch = 1f;

        public AudioResource resource { get; set; }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool loop { get; set; }
        /// <summary>
        /// Only stored: nothing here starts playback on awake, as Unity does when this is true.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;

        public float volume
        {
            get => m_Volume;
            set => m_Volume = Mathf.Clamp01(value);
        }

        public float pitch
        {
            get => m_Pitch;
            set
            {
                Sync();
                m_Pitch = Mathf.Clamp(value, -3f, 3f);
            }
        }

        /// <summary>The playback position in the current clip, in seconds.</summary>
        public float time
        {
            get
            {
                if (!m_Started || m_Clip == null) return 0f;
                float position = m_Paused ? m_Position : m_Position + Elapsed;
                float length = m_Clip.length;
                if (length <= 0f) return 0f;
                return loop || m_LoopsForever ? position % length : Math.Min(position, length);
            }
            set
            {
                m_Position = Math.Max(0f, value);
                m_SyncedAt = Time.unscaledTime;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (Time.unscaledTime < m_OneShotUntil) return true;
                if (!m_Started || m_Paused) return false;
                return loop || m_LoopsForever || m_Position + Elapsed < m_Clip.length;
            }
        }

        private float Elapsed => (Time.unscaledTime - m_SyncedAt) * Math.Abs(m_Pitch);

        private void Sync()
        {
            if (m_Started && !m_Paused) m_Position += Elapsed;
            m_SyncedAt = Time.unscaledTime;
        }

        public void Play()
        {
            var container = resource as AudioRandomContainer;
            // A container gives a random enabled clip whatever its playbackMode, and neither
            // container nor element volume is applied; Unity follows the sequential or shuffle
            // order.
            m_Clip = container != null ? container.PickClip() : resource as AudioClip;
            m_LoopsForever = container != null && container.loopMode == AudioRandomContainerLoopMode.Infinite;
            m_Started = m_Clip != null;
            m_Paused = false;
            m_Position = 0f;
            m_SyncedAt = Time.unscaledTime;
            if (m_Started) Debug.Log($"Audio: {name} plays {m_Clip.name}");
        }

        public void PlayOneShot(AudioClip clip)
        {
            if (clip == null || m_Pitch == 0f) return;
            m_OneShotUntil = Math.Max(m_OneShotUntil, Time.unscaledTime + clip.length / Math.Abs(m_Pitch));
        }

        public void Stop()
        {
            m_Started = false;
            m_Paused = false;
            m_Position = 0f;
            m_OneShotUntil = 0f;
        }

        public void Pause()
        {
            if (!m_Started || m_Paused) return;
            Sync();
            m_Paused = true;
        }

        public void UnPause()
        {
            if (!m_Paused) return;
            m_Paused = false;
            m_SyncedAt = Time.unscaledTime;
        }
    }
}

namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}

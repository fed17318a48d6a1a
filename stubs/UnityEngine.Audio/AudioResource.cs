// Stand-in for UnityEngine.Audio's resources and mixer: no sound card, so containers hold their elements and mixers their parameter values.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    /// <summary>Anything an AudioSource can play: an AudioClip or an AudioRandomContainer.</summary>
    public abstract class AudioResource : Object
    {
    }

    internal enum AudioRandomContainerPlaybackMode
    {
        Sequential,
        Shuffle
    }

    internal enum AudioRandomContainerLoopMode
    {
        Off,
        Infinite
    }

    internal sealed class AudioContainerElement
    {
        internal bool enabled { get; set; } = true;
        internal AudioClip audioClip { get; set; }
        internal float volume { get; set; } = 1f;
    }

    /// <summary>A set of clips played one at a time. Its settings are internal, as in Unity (AudioManager reads them by reflection).</summary>
    public sealed class AudioRandomContainer : AudioResource
    {
        private static readonly System.Random s_Random = new System.Random();

        internal AudioRandomContainerPlaybackMode playbackMode { get; set; }
        internal AudioRandomContainerLoopMode loopMode { get; set; }
        internal float volume { get; set; } = 1f;
        internal AudioContainerElement[] elements { get; set; } = new AudioContainerElement[0];

        /// <summary>One of the enabled elements' clips, or null when there is none.</summary>
        internal AudioClip PickClip()
        {
            var clips = new List<AudioClip>();
            foreach (AudioContainerElement element in elements)
            {
                if (element != null && element.enabled && element.audioClip != null) clips.Add(element.audioClip);
            }
            return clips.Count > 0 ? clips[s_Random.Next(clips.Count)] : null;
        }
    }

    /// <summary>Keeps the value of each exposed parameter that has been set.</summary>
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> m_Parameters = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            m_Parameters[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => m_Parameters.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(AudioMixer audioMixer)
        {
            this.audioMixer = audioMixer;
        }

        public AudioMixer audioMixer { get; }
    }
}

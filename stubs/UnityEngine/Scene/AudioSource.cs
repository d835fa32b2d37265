// Stand-in for Unity's engine (UnityEngine): audio sources, the listener and filters; plays no sound but keeps the play position. Written from the game's calls; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// <summary>A playing source advances <see cref="time"/> by unscaled frame time times pitch and stops at the clip's end unless it loops.</summary>
    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> s_Playing = new List<AudioSource>();

        static AudioSource()
        {
            Engine.OnFrameEnd += Advance;
            Engine.OnReset += () => s_Playing.Clear();
        }

        AudioClip m_Clip;
        [NonSerialized] bool m_Playing;
        [NonSerialized] float m_Time;
        /// <summary>How many one-shots were asked of this source (they are not kept).</summary>
        [NonSerialized] internal int m_OneShots;

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool ignoreListenerPause { get; set; }

        /// <summary>Changing the clip stops the source.</summary>
        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                if (ReferenceEquals(m_Clip, value)) return;
                Stop();
                m_Clip = value;
            }
        }

        public bool isPlaying => m_Playing;

        /// <summary>Play position in seconds, within the clip.</summary>
        public float time
        {
            get => m_Time;
            set => m_Time = Mathf.Clamp(value, 0f, m_Clip != null ? m_Clip.length : 0f);
        }

        /// <summary>Starts the clip (from the start when it was already playing); a disabled source or one without a clip does not play.</summary>
        public void Play()
        {
            if (m_Clip == null || !isActiveAndEnabled) return;
            if (m_Playing) m_Time = 0f;
            m_Playing = true;
            if (!s_Playing.Contains(this)) s_Playing.Add(this);
        }

        public void Stop()
        {
            m_Playing = false;
            m_Time = 0f;
            s_Playing.Remove(this);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null && isActiveAndEnabled) m_OneShots++;
        }

        void OnEnable() { if (playOnAwake) Play(); }
        void OnDisable() => Stop();

        static void Advance(float unscaledDt)
        {
            foreach (var s in s_Playing.ToArray())
            {
                if (s.m_Destroyed || !s.m_Playing || s.m_Clip == null) { s.Stop(); continue; }
                if (AudioListener.pause && !s.ignoreListenerPause) continue;
                float len = s.m_Clip.length, t = s.m_Time + unscaledDt * s.pitch;
                if (t >= 0f && t < len) s.m_Time = t;
                else if (s.loop && len > 0f) s.m_Time = (t % len + len) % len;
                else s.Stop();
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        static AudioListener() { Engine.OnReset += () => { pause = false; volume = 1f; }; }

        /// <summary>Holds every source's play position except those with ignoreListenerPause.</summary>
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}

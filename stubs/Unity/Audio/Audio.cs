// Stand-in for Unity: AudioSource and AudioClip (they keep what is set and the samples; nothing is heard).
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public sealed class AudioClip : Object
    {
        private float[] m_data = new float[0];

        internal override void OnCloned()
        {
            base.OnCloned();
            m_data = (float[])m_data.Clone();
        }

        internal int samples { get; private set; }

        internal int channels { get; private set; }

        internal int frequency { get; private set; }

        /// <summary>Length in seconds.</summary>
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("AudioClip.Create needs positive length, channels and frequency.");
            }
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_data = new float[(long)lengthSamples * channels]
            };
        }

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null)
            {
                return false;
            }
            float[] src = data;
            int start = offsetSamples * channels;
            for (int i = 0; i < src.Length && start + i < m_data.Length; i++)
            {
                m_data[start + i] = src[i];
            }
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        /// <summary>
        /// Empty in this stub, so nothing is heard, unlike Unity, where Play starts playing the
        /// clip; Stop and PlayOneShot below are empty too.
        /// </summary>
        public void Play()
        {
        }

        public void Stop()
        {
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        /// <summary>
        /// Unity makes a temporary GameObject with an AudioSource to play the clip here; this stub
        /// makes nothing.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
        }
    }
}

// Stand-in for Unity's audio: clips keep their samples, sources keep their settings, the
// listener keeps the global volume and pause.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] _data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        // Interleaved samples written from offsetSamples on; the excess is dropped.
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (data == null || at < 0 || at > _data.Length) return false;
            Array.Copy(data, 0, _data, at, Math.Min(data.Length, _data.Length - at));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }

        /// <summary>
        /// Play and PlayOneShot do nothing in this stub and no sound is produced, while Unity
        /// starts playing the clip.
        /// </summary>
        public void Play() { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

// Stand-in for the Unity engine's audio, which can't be had here. AudioClip keeps real sample data;
// AudioSource stands in for the speaker: each sound it plays is printed and recorded in Heard.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AudioType { WAV, OGGVORBIS, MPEG }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>
        /// The stream flag is ignored, so every clip holds all its samples in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }

        internal float Peak => data.Length == 0 ? 0 : data.Max(Math.Abs);
    }

    public sealed class AudioSource : Component
    {
        // What the speakers played, one line a sound, as printed.
        public static readonly List<string> Heard = new List<string>();
        /// <summary>
        /// Unity keeps an AudioSource's volume between 0 and 1, but this stub stores any value as
        /// set.
        /// </summary>
        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public int priority { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }

        public void Play() => Sound(clip, volume);
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Sound(clip, volume * volumeScale);
        public void Stop() => Say(name + " stops");

        void Sound(AudioClip clip, float at)
        {
            if (clip != null) Say($"{name} plays {clip.name} at {at:0.##} (peak {clip.Peak:0.##})");
        }

        static void Say(string line)
        {
            Heard.Add(line);
            Console.WriteLine("Sound: " + line);
        }
    }
}

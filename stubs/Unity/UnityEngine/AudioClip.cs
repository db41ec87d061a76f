// Stand-in for the Unity engine: AudioClip, a clip that holds real sample data (interleaved channels, floats -1..1).
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private readonly float[] data; // samples * channels, interleaved

        internal AudioClip(string name, int lengthSamples, int channels, int frequency)
        {
            if (lengthSamples < 0) throw new ArgumentException("Length of created clip must not be negative", nameof(lengthSamples));
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0", nameof(channels));
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0", nameof(frequency));
            this.name = name;
            this.samples = lengthSamples;
            this.channels = channels;
            this.frequency = frequency;
            data = new float[(long)lengthSamples * channels];
        }

        /// <summary>Length of the clip in sample frames (per channel).</summary>
        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }
        /// <summary>Length of the clip in seconds.</summary>
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip(name, lengthSamples, channels, frequency);

        /// <summary>Fills <paramref name="data"/> with samples from frame <paramref name="offsetSamples"/> on; like Unity it wraps around the clip's end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (this.data.Length == 0) return false;
            long start = Mod((long)offsetSamples * channels, this.data.Length);
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % this.data.Length];
            return true;
        }

        /// <summary>Writes <paramref name="data"/> into the clip from frame <paramref name="offsetSamples"/> on; like Unity it wraps around the clip's end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (this.data.Length == 0) return false;
            long start = Mod((long)offsetSamples * channels, this.data.Length);
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }

        private static long Mod(long value, long m) => ((value % m) + m) % m;
    }
}

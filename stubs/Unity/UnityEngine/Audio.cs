// Stand-in for the Unity engine: audio. AudioSource "plays" a clip for its length in game time (nothing is heard);
// the microphone is a plain stand-in device that records a steady tone for as long as it runs.
using System;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        private float startedAt = -1f;

        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public bool mute { get; set; }
        [field: SerializeField] public float spatialBlend { get; set; }
        [field: SerializeField] public int priority { get; set; } = 128;
        [field: SerializeField] public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => startedAt >= 0f && clip != null && (loop || Time.time - startedAt < clip.length);
        public float time => isPlaying ? (Time.time - startedAt) % Mathf.Max(clip.length, 1e-6f) : 0f;

        private void Awake() { if (playOnAwake && clip != null) Play(); }

        public void Play() { if (clip != null) startedAt = Time.time; }
        public void Stop() => startedAt = -1f;
        public void Pause() => startedAt = -1f;
        public void PlayOneShot(AudioClip oneShot) { }
        public void PlayOneShot(AudioClip oneShot, float volumeScale) { }
    }

    public class AudioListener : Behaviour { }

    public static class Microphone
    {
        private const string Device = "Stand-in Microphone";
        private static AudioClip recording;
        private static float startedAt;
        private static bool looping;
        private static int written;

        public static string[] devices => new[] { Device };

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            recording = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            startedAt = Time.time;
            looping = loop;
            written = 0;
            return recording;
        }

        public static bool IsRecording(string deviceName) => recording != null && (looping || Elapsed < recording.samples);

        /// <summary>Schreibt den Ton bis zur aktuellen Spielzeit in den Clip (440 Hz, halbe Lautstärke) und gibt die Schreibposition.</summary>
        public static int GetPosition(string deviceName)
        {
            if (recording == null) return 0;
            int target = looping ? Elapsed : Math.Min(Elapsed, recording.samples);
            if (target > written)
            {
                var samples = new float[target - written];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = 0.5f * Mathf.Sin(2f * Mathf.PI * 440f * (written + i) / recording.frequency);
                recording.SetData(samples, written % Math.Max(1, recording.samples));
                written = target;
            }
            return recording.samples == 0 ? 0 : written % recording.samples;
        }

        public static void End(string deviceName)
        {
            GetPosition(deviceName);
            recording = null;
        }

        private static int Elapsed => recording == null ? 0 : (int)((Time.time - startedAt) * recording.frequency);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.AI
{
    // Navigation wird von keinem Skript benutzt, nur abgeschaltet.
    public class NavMeshAgent : Behaviour { }
}

namespace UnityEngine
{
    public static class ScreenCapture
    {
        /// <summary>Ohne Renderer ist der Bildschirm leer: schreibt ein echtes PNG in Bildschirmgröße (mal superSize).</summary>
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            var image = new Texture2D(Screen.width * superSize, Screen.height * superSize);
            System.IO.File.WriteAllBytes(filename, image.EncodeToPNG());
        }
    }
}

// Stand-in for whisper.unity: WhisperManager, speech recognition without a speech model; the text is computed from the clip (its length, whether it holds sound).
using System;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

namespace Whisper
{
    public class WhisperManager : MonoBehaviour
    {
        /// <summary>Below this amplitude a sample counts as silence (less than one step of 16-bit audio above zero).</summary>
        private const float SilenceThreshold = 1e-4f;

        [Tooltip("Output text language. Use empty or \"auto\" for auto-detection.")]
        public string language = "en";

        /// <summary>
        /// "Transcribes" the clip: a silent (or empty) clip gives an empty text, a clip holding sound a placeholder
        /// sentence naming the audio's length, in German when the language is "de", else in English.
        /// </summary>
        public Task<WhisperResult> GetTextAsync(AudioClip clip)
        {
            if (clip == null)
            {
                Debug.LogError("[Whisper] AudioClip is null.");
                return Task.FromResult<WhisperResult>(null);
            }

            bool holdsSound = HoldsSound(clip);

            if (!holdsSound) return Task.FromResult(new WhisperResult(string.Empty));

            bool german = string.Equals(language, "de", StringComparison.OrdinalIgnoreCase);
            string seconds = clip.length.ToString("0.0", CultureInfo.InvariantCulture);
            if (german) seconds = seconds.Replace('.', ',');
            string text = german
                ? $"Platzhalter-Transkription von {seconds} Sekunden Audio (Stand-in, keine Spracherkennung)."
                : $"Stand-in transcription of {seconds} seconds of audio (no speech recognition).";
            return Task.FromResult(new WhisperResult(text));
        }

        // Liest den Clip in Stücken (eine Aufnahme kann Minuten lang sein) und sucht den ersten hörbaren Sample.
        private static bool HoldsSound(AudioClip clip)
        {
            const int chunkFrames = 4096;
            float[] buffer = new float[chunkFrames * clip.channels];
            for (int frame = 0; frame < clip.samples; frame += chunkFrames)
            {
                int frames = Math.Min(chunkFrames, clip.samples - frame);
                if (frames < chunkFrames) buffer = new float[frames * clip.channels];
                clip.GetData(buffer, frame);
                foreach (float s in buffer)
                {
                    if (Math.Abs(s) > SilenceThreshold) return true;
                }
            }
            return false;
        }
    }
}

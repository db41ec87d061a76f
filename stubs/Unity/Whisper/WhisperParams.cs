// Stand-in for whisper.unity: WhisperParams, the inference settings (only the language is kept; no model runs here).
using Whisper.Native;

namespace Whisper
{
    public class WhisperParams
    {
        private WhisperParams() { }

        /// <summary>Output language ("de", "en"); empty or "auto" means auto-detection.</summary>
        public string Language { get; set; } = "en";

        public static WhisperParams GetDefaultParams(WhisperSamplingStrategy strategy = WhisperSamplingStrategy.WHISPER_SAMPLING_GREEDY) =>
            new WhisperParams();
    }
}

// Stand-in for whisper.unity: WhisperResult, the text of one transcription.
namespace Whisper
{
    public class WhisperResult
    {
        public WhisperResult(string result) { Result = result ?? string.Empty; }

        /// <summary>The whole transcribed text.</summary>
        public string Result { get; }
    }
}

// Stand-in for whisper.unity (Whisper.Native): the native sampling strategy, as a plain value.
namespace Whisper.Native
{
    public enum WhisperSamplingStrategy
    {
        WHISPER_SAMPLING_GREEDY = 0,
    }
}

using System.Threading.Tasks;
using UnityEngine;
using Whisper; // Pflicht für die lokale Erkennung
using Whisper.Native;

public class DiaryWhisperService : MonoBehaviour
{
    [SerializeField] private WhisperManager whisperManager;

    /// <summary>
    /// Returns the trimmed transcript, or an empty string only when the clip is null. Every other
    /// failure throws: no manager assigned, a null result, or empty recognized text.
    /// </summary>
    public async Task<string> GetTextFromAudio(AudioClip clip, string languageCode = "")
    {
        if (clip == null) return "";

        Debug.Log("<color=cyan>[Whisper]</color> Starte lokale Transkription (Sprache: " + languageCode + ")...");

        // 1. Parameter mit SDK-konformen Klassen erstellen
        // Wir holen uns die Standard-Parameter und überschreiben die Sprache
        WhisperParams parameters = WhisperParams.GetDefaultParams(WhisperSamplingStrategy.WHISPER_SAMPLING_GREEDY);

        parameters.Language = languageCode;
        
        // 2. Sprache im Manager setzen (Backup)
        if (whisperManager != null)
        {
            // Set on the manager before the await, so this request uses the requested code. An
            // empty code is passed through unchanged.
            whisperManager.language = languageCode; 
            
            WhisperResult result = await whisperManager.GetTextAsync(clip);
            
            if (result != null && !string.IsNullOrEmpty(result.Result))
            {
                return result.Result.Trim();
            }
        }
        // Callers must handle this exception; an empty transcript is never returned for a non-null
        // clip.
        throw new System.Exception("Erkennung fehlgeschlagen.");
    }
}

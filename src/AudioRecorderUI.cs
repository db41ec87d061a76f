/*
 * Records microphone audio into a clip and trims it to the recorded length when stopped. It sends
 * the clip to the transcription service and writes the returned text into the diary input field.
 * On save it writes the clip as a 16-bit PCM WAV file under the persistent data path, stores the
 * file name, time and text on the current diary page, refreshes the diary manager and uploads the
 * diary. SavWav writes the header first, then the converted samples. Record, stop, play and the
 * timer share isRecording, recordingClip and activeTimerCoroutine, and play and save refuse to run
 * while a recording is open.
 */
using System.IO;
using System;
using TMPro;
using UnityEngine;
using System.Collections;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Debug = UnityEngine.Debug;
using Image = UnityEngine.UI.Image;

public static class SavWav
{
    /// <summary>
    /// The path is persistentDataPath plus filename plus ".wav", and FileMode.Create overwrites an
    /// existing file of that name. The full path is returned.
    /// </summary>
    public static string Save(string filename, AudioClip clip)
    {
        string path = Path.Combine(Application.persistentDataPath, filename + ".wav");
        // Creates any folder named inside filename and does nothing when the folder already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path));

        using (FileStream f = new FileStream(path, FileMode.Create))
        {
            byte[] header = CreateWavHeader(clip);
            f.Write(header, 0, header.Length);

            // clip.samples counts frames per channel and GetData fills interleaved channels, so a
            // stereo clip of 44100 frames needs 88200 floats.
            float[] samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);

            short[] intData = new short[samples.Length];
            byte[] bytesData = new byte[samples.Length * 2];

            for (int i = 0; i < samples.Length; i++)
            {
                // Scales each float sample to 16-bit, truncating toward zero: 0.5 becomes 16383
                // (0.5 × 32767 = 16383.5). Each short fills two bytes at offset i × 2.
                intData[i] = (short)(samples[i] * 32767);
                BitConverter.GetBytes(intData[i]).CopyTo(bytesData, i * 2);
            }
            f.Write(bytesData, 0, bytesData.Length);
        }
        return path;
    }

    /// <summary>
    /// Builds the 44-byte PCM header. For example, a mono 44100 Hz clip of 10 s has 441000 samples
    /// and 882000 data bytes, a RIFF size of 882036 and a byte rate of 88200. The block align is 2
    /// and there are 16 bits per sample.
    /// </summary>
    private static byte[] CreateWavHeader(AudioClip clip)
    {
        int frequency = clip.frequency;
        int channels = clip.channels;
        int samples = clip.samples;

        byte[] riff = new byte[44];
        System.Text.Encoding.UTF8.GetBytes("RIFF").CopyTo(riff, 0);
        // The RIFF size counts everything after its own field: the 36 remaining header bytes plus
        // the sample data.
        BitConverter.GetBytes(36 + samples * channels * 2).CopyTo(riff, 4);
        System.Text.Encoding.UTF8.GetBytes("WAVE").CopyTo(riff, 8);
        System.Text.Encoding.UTF8.GetBytes("fmt ").CopyTo(riff, 12);
        BitConverter.GetBytes(16).CopyTo(riff, 16);
        // Format code 1 marks uncompressed PCM, which matches the 16-bit conversion in Save.
        BitConverter.GetBytes((short)1).CopyTo(riff, 20);
        BitConverter.GetBytes((short)channels).CopyTo(riff, 22);
        BitConverter.GetBytes(frequency).CopyTo(riff, 24);
        BitConverter.GetBytes(frequency * channels * 2).CopyTo(riff, 28);
        BitConverter.GetBytes((short)(channels * 2)).CopyTo(riff, 32);
        BitConverter.GetBytes((short)16).CopyTo(riff, 34);
        System.Text.Encoding.UTF8.GetBytes("data").CopyTo(riff, 36);
        BitConverter.GetBytes(samples * channels * 2).CopyTo(riff, 40);
        return riff;
    }
}

public class AudioRecorderUI : MonoBehaviour
{
    [Header("UI Elemente")]
    public TextMeshProUGUI timerText; 
    public TMP_InputField diaryInputField; 
    public Image recordButton, playButton, stopButton, saveButton;

    [Header("Whisper Integration")]
    [SerializeField] private DiaryWhisperService whisperService;
    
    public Color normalColor = Color.white;
    public Color hoverColor = Color.gray;
    [Header("Audio Einstellungen")]
    private AudioSource audioSource;
    private AudioClip recordingClip;
    private string microphoneName;
    /// <summary>
    /// Blocks play and save, keeps UpdateTimer counting and keeps the record button red during
    /// hover changes.
    /// </summary>
    private bool isRecording = false;
    private float recordingTimer = 0f;
    /// <summary>
    /// Points to whichever timer coroutine currently drives timerText. OnStopPressed compares it
    /// before and after awaiting the transcription.
    /// </summary>
    private Coroutine activeTimerCoroutine;

    [Header("Localization & Feedback")]
    [SerializeField] private TextMeshProUGUI feedbackText; 
    [SerializeField] private UnityEngine.Localization.LocalizedString savedMessageKey;
    [SerializeField] private float feedbackDuration = 2f; 
    
    // Whisper-Status-Keys (Tabelle "UI").
    private static readonly UnityEngine.Localization.LocalizedString TranscribingMessage =
        new UnityEngine.Localization.LocalizedString("UI", "audio_transcribing");
    private static readonly UnityEngine.Localization.LocalizedString TranscriptionFailedMessage =
        new UnityEngine.Localization.LocalizedString("UI", "audio_transcription_failed");

    [Header("Chair Integration")]
    [SerializeField] private ChairController chairController;
    
    private Coroutine feedbackCoroutine;
    
    public void OnExitUIClicked()
    {
        if (chairController != null)
        {
            chairController.ToggleDesktopUI(false);
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }
    }

    private void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        // Uses the first device. With no device the name stays null, and OnRecordPressed then
        // returns without doing anything.
        microphoneName = Microphone.devices.Length > 0 ? Microphone.devices[0] : null;
        if (whisperService == null) whisperService = GetComponent<DiaryWhisperService>();
    }

    private void OnEnable() => ResetDisplay();

    public void OnRecordPressed()
    {
        if (!isRecording)
        {
            if (microphoneName == null) return;
            // Also stops a running playback timer and the saved-feedback routine before a new
            // recording starts.
            StopAllCoroutines(); 
            recordingTimer = 0f;
            
            // A non-looping buffer of 600 seconds at 44100 Hz. The clip keeps this full length
            // until OnStopPressed trims it.
            recordingClip = Microphone.Start(microphoneName, false, 600, 44100);
            isRecording = true;
            activeTimerCoroutine = StartCoroutine(UpdateTimer(false));
            recordButton.color = Color.red;
            // Clears earlier text so a previous transcription is not saved with the new recording.
            if (diaryInputField != null) diaryInputField.text = "";
        }
        else
        {
            OnStopPressed();
        }
    }

    /// <summary>
    /// Captures the current timer first, because a new recording or playback may replace
    /// activeTimerCoroutine while the transcription is awaited.
    /// </summary>
    public async void OnStopPressed()
    {
        // Die Zeitanzeige, die dieser Stopp beendet (Aufnahme oder Wiedergabe).
        Coroutine timerToStop = activeTimerCoroutine;

        if (isRecording)
        {
            // The position is read before Microphone.End and counts the frames recorded so far.
            int pos = Microphone.GetPosition(microphoneName);
            Microphone.End(microphoneName);
            isRecording = false;
            recordButton.color = normalColor;

            // Copies only the recorded frames into a new clip: 5 s at 44100 Hz gives pos 220500
            // and a 5-second clip. When pos is 0, the full untrimmed clip is kept.
            if (pos > 0)
            {
                float[] samples = new float[pos * recordingClip.channels];
                recordingClip.GetData(samples, 0);
                AudioClip trimmedClip = AudioClip.Create("Recording", pos, recordingClip.channels, recordingClip.frequency, false);
                trimmedClip.SetData(samples, 0);
                recordingClip = trimmedClip;
            }

            if (whisperService != null && recordingClip != null)
            {
                // Setzt den Text sofort auf den aktuellen Wert (ggf. andere Sprache)
                diaryInputField.text = TranscribingMessage.GetLocalizedString();

                diaryInputField.interactable = false; // (Optional) Verhindert manuelle Eingabe während des Wartens

                try{
                    //aktuell ausgewählte Sprache aus den Unity-Localization-Settings holen.
                    string currentLanguage = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code;
                    
                    // 1. Wenn der Code einen Bindestrich enthält (z. B. "zh-CN", "pt-BR"), 
                    // schneiden wir alles ab und nehmen nur den Hauptsprachcode.
                    if (currentLanguage.Contains("-"))
                    {
                        // Whisper receives only the main language code, so "pt-BR" becomes "pt".
                        currentLanguage = currentLanguage.Split('-')[0];
                    }

                    // Whisper-Anfrage starten, Unity wartet (Async)
                    string transcribedText = await whisperService.GetTextFromAudio(recordingClip, currentLanguage);
                    diaryInputField.text = transcribedText;
                }
                catch (Exception e){
                    Debug.LogError("Whisper Fehler: " + e.Message);
                    diaryInputField.text = TranscriptionFailedMessage.GetLocalizedString();
                }
                finally{
                    // Unabhängig vom Ergebnis sicherstellen, dass das Feld bedienbar bleibt
                    diaryInputField.interactable = true; 
                }
            }
        }

        // Während der Transkription neu gestartete Aufnahme oder Wiedergabe läuft weiter, samt ihrer Zeitanzeige.
        if (activeTimerCoroutine != timerToStop) return;

        // This point is reached only when no other timer started during the await, so stopping
        // here does not cut off a newer recording or playback.
        if (audioSource.isPlaying) audioSource.Stop();
        if (activeTimerCoroutine != null) StopCoroutine(activeTimerCoroutine);
        // Shows the total clip length. For example, 125.4 s becomes "02:05".
        if (recordingClip != null) timerText.text = FormatTime(recordingClip.length);
    }

    public void OnPlayPressed()
    {
        // Playback needs a finished clip. Its timer replaces any timer that is still running.
        if (recordingClip != null && !isRecording)
        {
            audioSource.clip = recordingClip;
            audioSource.Play();
            if (activeTimerCoroutine != null) StopCoroutine(activeTimerCoroutine);
            activeTimerCoroutine = StartCoroutine(UpdateTimer(true));
        }
    }

    public async void OnSavePressed()
    {
        // Saving needs a finished clip and the active tool session. Otherwise nothing is written.
        if (recordingClip == null || isRecording) return;
        FullToolInstanceDto activeTool = ToolSessionData.Instance;
        if (activeTool == null) return;

        // --- GARANTIE: Tagebuch und Liste existieren (API-Format) ---
        if (activeTool.Diary == null)
        {
            activeTool.Diary = new Diary();
        }

        if (activeTool.Diary.Pages == null || activeTool.Diary.Pages.Count == 0)
        {
            // Creates a single empty page and resets the index so the lookup below finds it.
            activeTool.Diary.Pages = new System.Collections.Generic.List<DiaryPage> { new DiaryPage() };
            activeTool.CurrentDiaryPageIndex = 0;
        }

        // --- 1. Audio-Datei generieren und Diary-Felder auf die aktuelle Seite mappen ---
        string audioFilename = "Recording_" + Guid.NewGuid().ToString();
        // A new GUID name gives each save its own file. Only the name plus ".wav" is stored, not
        // the returned path.
        SavWav.Save(audioFilename, recordingClip);
        
        // Aktuelle Seite des Tagebuches referenzieren und aktualisieren
        int currentPageIndex = activeTool.CurrentDiaryPageIndex;
        // Clamps an index past the end to the last page: an index of 3 with two pages selects page
        // 1.
        DiaryPage currentPage = activeTool.Diary.Pages[Mathf.Min(currentPageIndex, activeTool.Diary.Pages.Count - 1)];
        
        currentPage.AudioFileName = audioFilename + ".wav";
        currentPage.AudioEnteredAt = DateTime.Now;
        // Die Status-Texte (Transkription läuft / fehlgeschlagen) sind kein Inhalt der Aufnahme.
        bool isStatusText = diaryInputField.text == TranscribingMessage.GetLocalizedString()
            || diaryInputField.text == TranscriptionFailedMessage.GetLocalizedString();
        // A status text is stored as empty content, while real transcribed or typed text is kept.
        currentPage.ContextAudioContent = isStatusText ? "" : diaryInputField.text;

        // --- 2. DiaryManager aktualisieren (für die lokale UI) ---
        if (DiaryManager.Instance != null)
        {
            // Sendet das gesamte Diary (alle Seiten) an deinen Manager, der die UI aktualisiert
            DiaryManager.Instance.InitializeDiary(activeTool.Diary);
        }

        // --- 3. Backend-Upsert senden (MDS No. 8) ---
        // Nutzt den Singleton ApiService, um das aktualisierte Diary-Objekt hochzuladen
        await ApiService.Instance.UpsertDiaryAsync(activeTool.Diary);

        // --- 4. Feedback anzeigen ---
        ShowSavedFeedback();
        // Runs only after the upload await completes, so the feedback follows the upsert.
        Debug.Log("<color=green>Tagebuch erfolgreich gespeichert!</color>");
        
        if (TutorialManager.Instance != null)
        {
            // Aufnahme-Tutorial beenden
            TutorialManager.Instance.FinishCurrentTutorialExternCall("", "RecordTutorial");
        }
    }

    private void ShowSavedFeedback()
    {
        if (feedbackText == null) return;
        // Restarts the display so that repeated saves show the message again for the full
        // duration.
        if (feedbackCoroutine != null) StopCoroutine(feedbackCoroutine);
        feedbackCoroutine = StartCoroutine(DisplayFeedbackRoutine());
    }

    private IEnumerator DisplayFeedbackRoutine()
    {
        feedbackText.text = savedMessageKey.GetLocalizedString();
        feedbackText.gameObject.SetActive(true);
        // WaitForSeconds uses scaled game time to hide the message after feedbackDuration.
        yield return new WaitForSeconds(feedbackDuration);
        feedbackText.text = "";
        feedbackText.gameObject.SetActive(false);
    }

    /// <summary>
    /// While recording, the timer adds frame time to recordingTimer. During playback it reads
    /// audioSource.time. When recording ends or playback stops, it shows the clip's total length.
    /// </summary>
    private IEnumerator UpdateTimer(bool isPlayback)
    {
        while (isRecording || (isPlayback && audioSource.isPlaying))
        {
            // recordingTimer starts from the zero set in OnRecordPressed and grows each frame by
            // Time.deltaTime.
            float currentTime = isPlayback ? audioSource.time : (recordingTimer += Time.deltaTime);
            timerText.text = FormatTime(currentTime);
            yield return null;
        }
        if (recordingClip != null) timerText.text = FormatTime(recordingClip.length);
    }

    /// <summary>
    /// Whole minutes and seconds, each padded to two digits: 59.9 s gives "00:59" and 3600 s gives
    /// "60:00".
    /// </summary>
    private string FormatTime(float t) => string.Format("{0:00}:{1:00}", Mathf.FloorToInt(t / 60), Mathf.FloorToInt(t % 60));

    private void ResetDisplay()
    {
        timerText.text = "00:00";
        recordButton.color = normalColor;
        // Clears only the flag and display. It does not call Microphone.End for a recording that
        // was still running.
        isRecording = false;
    }

    public void HoverRecord(bool s) => UpdateHoverColor(recordButton, s);
    public void HoverPlay(bool s) => UpdateHoverColor(playButton, s);
    public void HoverStop(bool s) => UpdateHoverColor(stopButton, s);
    public void HoverSave(bool s) => UpdateHoverColor(saveButton, s);

    private void UpdateHoverColor(Image img, bool isHovered)
    {
        if (img == null) return;
        // When the hover ends on the record button during a recording, it returns to red instead
        // of the normal colour.
        img.color = isHovered ? hoverColor : (isRecording && img == recordButton ? Color.red : normalColor);
    }
}

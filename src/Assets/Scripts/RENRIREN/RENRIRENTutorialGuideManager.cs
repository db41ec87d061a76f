/*
 * Plays step-by-step tutorial dialogues loaded from a JSON resource. TryStartTutorial picks the
 * entry by key and shows the panel and portrait; ShowCurrentStep then types each localized body
 * with one coroutine while the step's voice clip plays, and a second coroutine advances after the
 * longer of audio and typing plus a delay. Space first reveals the whole text, then advances on a
 * further press. Finishing marks the key as seen in ToolSessionData, saves, hides the UI and
 * raises RenrirenTutorialFinished, while StopActiveTutorial hides without marking. The static
 * active flag keeps a second tutorial from starting while one runs.
 */
using UnityEngine;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using UnityEngine.Localization;
using UnityEngine.Serialization;

public class RENRIRENTutorialGuideManager : MonoBehaviour
{
    [Header("UI")]
    [Tooltip("Das TutorialPanel im RENRIREN-Canvas (Portrait + Textbox). Wird nur während eines Tutorials eingeblendet.")]
    [SerializeField] [FormerlySerializedAs("tutorialCanvas")] private GameObject tutorialPanel;
    [SerializeField] private RawImage guidePortraitImage;
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI bodyText;

    [Header("Audio Setup")]
    [SerializeField] private AudioSource tutorialAudioSource; 

    [Header("Settings")]
    [SerializeField] private float typingSpeed = 0.035f;
    /// <summary>
    /// Seconds waited after audio and typing end, used when a step's delayAfter is not positive.
    /// </summary>
    [SerializeField] private float autoNextDelay = 2f;
    /// <summary>
    /// Prefix of the Resources path; LoadStepAudio appends the language folder and clip name, e.g.
    /// "audio/" + "EN" + "/" + name.
    /// </summary>
    [SerializeField] private string audioPath = "audio/";

    // Event für andere Manager, wenn ein Tutorial komplett abgeschlossen ist.
    // Feuert mit dem Keyword des abgeschlossenen Tutorials, sodass konsumierende Manager
    // gezielt auf genau das eigene Tutorial reagieren können.
    public static event System.Action<string> RenrirenTutorialFinished;

    // ==== Singleton + zentraler Tutorial-Zustand ====
    // Zentrale, oeffentliche Zugriffsstelle fuer tutorialgesperrte UI-Elemente:
    //   - Singleton:                RENRIRENTutorialGuideManager.Instance != null
    //   - Tutorial aktiv?:          RENRIRENTutorialGuideManager.IsRenrirenTutorialActive
    //   - Einblendung beendet:      RENRIRENTutorialGuideManager.RenrirenTutorialFinished (+= handler)
    public static RENRIRENTutorialGuideManager Instance { get; private set; }
    /// <summary>
    /// Set true by TryStartTutorial and false only in HideTutorialUI; while true, new start
    /// requests are dropped, not queued.
    /// </summary>
    public static bool IsRenrirenTutorialActive { get; private set; }

    // Zwischenspeicher für die Inhalte des aktuell laufenden Tutorials
    private List<TextStep> currentSteps = new List<TextStep>();
    private string currentTutorialKey; 
    /// <summary>
    /// Kept so CompleteTyping can show the full text at once.
    /// </summary>
    private string currentBodyText = "";

    /// <summary>
    /// Stays null when the resource is missing, which makes every TryStartTutorial call return
    /// early.
    /// </summary>
    private TextData textData;
    private int currentStepIndex = 0;
    
    private Coroutine typingCoroutine;
    /// <summary>
    /// Decides what Space does: false means reveal the rest of the text, true means move to the
    /// next step.
    /// </summary>
    private bool bodyFullyTyped = false;
    private Coroutine autoNextCoroutine;


    /// <summary>
    /// The first instance becomes the singleton; a later one destroys its whole GameObject and
    /// returns before loading anything.
    /// </summary>
    void Awake()
    {
        // Singleton
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }

        RenrirenTextStyle.ApplyToHierarchy(gameObject);
        LoadTutorialsFromJSON();

        if (tutorialPanel != null) tutorialPanel.SetActive(false);

        // May still be null, in which case LoadStepAudio returns null and steps run silently,
        // timed by typing alone.
        if (tutorialAudioSource == null) tutorialAudioSource = GetComponent<AudioSource>();
    }

    private void LoadTutorialsFromJSON()
    {
        // "Tutorials" sucht nach Assets/Resources/Tutorials.json
        TextAsset jsonFile = Resources.Load<TextAsset>("Tutorials");
        if (jsonFile != null)
        {
            textData = JsonUtility.FromJson<TextData>(jsonFile.text);
            Debug.Log($"<color=cyan>[RENRIRENTutorialGuideManager]</color> JSON erfolgreich geladen. Einträge: {textData.entries.Count}");
        }
        else
        {
            Debug.LogError("<color=red>[RENRIRENTutorialGuideManager]</color> Tutorials.json nicht in Resources gefunden!");
        }
    }

    // =========================================================
    // STARTEN DER TUTORIALS
    // =========================================================

    public void TryStartTutorial(string key)
    {
        Debug.Log($"<color=white>[RENRIRENTutorialGuideManager]</color> Anfrage: Start Tutorial <b>{key}</b>");

        // A request while another tutorial runs is simply ignored.
        if (textData == null || IsRenrirenTutorialActive) return;
        
        // Das Tutorial wird übersprungen, wenn es entweder als gesehen ODER als fertig markiert ist.
        if (IsTutorialFinished(key))
        {
             Debug.Log($"<color=grey>[RENRIRENTutorialGuideManager]</color> {key} ist bereits abgeschlossen – wird übersprungen.");
            return;
        }
        if (IsTutorialSeen(key))
        {
            Debug.Log($"<color=grey>[RENRIRENTutorialGuideManager]</color> {key} wurde bereits gesehen – wird übersprungen.");
            return;
        }

        // With duplicate keys in the JSON, the first matching entry wins.
        TextEntry entry = textData.entries.FirstOrDefault(e => e.key == key);

        if (entry == null)
        {
            Debug.LogError($"<color=red>[RENRIRENTutorialGuideManager]</color> Key '{key}' nicht in JSON gefunden!");
            return;
        }

        currentTutorialKey = key;
        // The entry's own list is assigned; with zero steps, ShowCurrentStep finishes at once,
        // which still marks the key as seen and raises the event.
        currentSteps = entry.steps; 
        currentStepIndex = 0;

        IsRenrirenTutorialActive = true;
        ApplyGuidePortrait();
        if (tutorialPanel != null)
        {
            tutorialPanel.SetActive(true);
        }

        Debug.Log($"<color=green>[RENRIRENTutorialGuideManager]</color> Tutorial gestartet: {key}");
        ShowCurrentStep();
    }

    /// Setzt die vom GuidePortraitStudio gerenderte Textur als Guide-Portrait ein
    /// und blendet das RawImage nur ein, wenn eine Textur vorhanden ist.
    private void ApplyGuidePortrait()
    {
        if (guidePortraitImage == null) return;

        var renderTex = GuidePortraitStudio.GetOrCreate();
        guidePortraitImage.texture = renderTex;
        // The portrait is hidden when the studio returns no texture.
        guidePortraitImage.enabled = renderTex != null;
    }

    // =========================================================
    // LOGIK
    // =========================================================

    private void ShowCurrentStep()
    {
        // Reached after the last step through both the auto-next timer and Space.
        if (currentStepIndex >= currentSteps.Count)
        {
            Debug.Log("<color=cyan>[RENRIRENTutorialGuideManager]</color> Alle Schritte beendet.");
            FinishCurrentTutorial();
            return;
        }

        // Stopping the old coroutines matters when Space advances early: otherwise the previous
        // step's timer would still fire and skip the new step.
        if (typingCoroutine != null) StopCoroutine(typingCoroutine);
        if (autoNextCoroutine != null) StopCoroutine(autoNextCoroutine);

        // --- Lokalisierung ---
        string langCode = "de";
        if (LocalizationSettings.SelectedLocale != null)
        {
            // The first two letters are used, e.g. "en-US" becomes "en"; any language other than
            // "de" shows the English text.
            langCode = LocalizationSettings.SelectedLocale.Identifier.Code.Substring(0, 2).ToLower();
        }

        // Daten aus der JSON-Liste holen
        TextStep step = currentSteps[currentStepIndex];
        string displayTitle = (langCode == "de") ? step.title.de : step.title.en;
        string displayBody  = (langCode == "de") ? step.body.de  : step.body.en;

        // Titel setzen
        titleText.text = displayTitle;

        // --- Audio laden und verarbeiten ---
        AudioClip clip = LoadStepAudio();
        // Without a clip the duration is 0, so timing rests on typing alone.
        float audioDuration = (clip != null) ? clip.length : 0f;
        if (clip != null) {
            tutorialAudioSource.clip = clip;
            tutorialAudioSource.Play();
        }

        // --- Berechnung der Rede/Typewriter-Geschwindigkeit ---

        // Wir passen den Typewriter-Speed exakt an die Dauer der Sprachausgabe an.
        // Nutzt globale Lesezeit-Presets, falls global vorgegeben.
        float finalTypingSpeed = CalculateTypingSpeed(displayBody, audioDuration);
        // Typewriter starten
        currentBodyText = displayBody;
        bodyFullyTyped = false;
        typingCoroutine = StartCoroutine(TypeText(displayBody, finalTypingSpeed));

        // --- AUTO-NEXT LOGIK ---
        float waitTimeAfterAudio = (step.delayAfter > 0) ? step.delayAfter : autoNextDelay;
        // Example: 0.035 s per character over 100 characters gives 3.5 s.
        float timeToType = finalTypingSpeed * displayBody.Length; // Berechnung der reinen Typewriter-Dauer
        // Example: 4 s of audio, 3.5 s of typing and no delayAfter with autoNextDelay 2 give an
        // advance after 6 s; revealing the text with Space does not shorten this timer.
        autoNextCoroutine = StartCoroutine(AutoNextAfterDelay(Mathf.Max(audioDuration, timeToType) + waitTimeAfterAudio));
    }

    // -------------------------------------------------------------------------
    // SPRECHGESCHWINDIGKEIT (VOICE SPEED / TYPEWRITER DELAY)
    // Berechnet die Verzögerung zwischen den einzelnen Zeichen, damit die
    // Einblendung exakt mit dem Abspielen der Sprachausgabe synchronisiert.
    // -------------------------------------------------------------------------
    private float CalculateTypingSpeed(string body, float audioDuration)
    {
        // Returning early avoids dividing by zero in the per-step and audio modes.
        if (body.Length == 0) return typingSpeed;
        switch (TestSessionManager.TextSpeedMode)
        {
            case TestSessionManager.TutorialTextSpeedMode.FixedPerCharacter:
                return TestSessionManager.FixedCharacterSpeed;
            case TestSessionManager.TutorialTextSpeedMode.FixedPerStep:
                // Spreads a fixed step time over the text, e.g. 6 s over 120 characters gives 0.05
                // s per character.
                return TestSessionManager.FixedStepDuration / body.Length;
            case TestSessionManager.TutorialTextSpeedMode.MatchAudio:
            default:
                if (audioDuration <= 0) return typingSpeed;
                // Typing ends about half a second before the audio, e.g. 5.5 s over 100 characters
                // gives 0.05 s; a 0.3 s clip yields max(0.1, -0.2) / 100 = 0.001 s, the lower
                // clamp.
                return Mathf.Clamp((Mathf.Max(0.1f, audioDuration - 0.5f)) / body.Length, 0.001f, 0.5f);
        }
    }

    private AudioClip LoadStepAudio()
    {
        if (tutorialAudioSource == null) return null;

        // The previous clip is stopped even when loading the new one fails.
        tutorialAudioSource.Stop();
        tutorialAudioSource.clip = null;

        string langPath = "DE";
        if (LocalizationSettings.SelectedLocale != null)
        {
            // The folder uses the upper-case language, e.g. "en-US" becomes "EN"; without a
            // selected locale it stays "DE".
            langPath = LocalizationSettings.SelectedLocale.Identifier.Code.Substring(0, 2).ToUpper();
        }

        TextStep currentStep = currentSteps[currentStepIndex];
        // Without an explicit name the clip is named after the key and step index, e.g.
        // "RENRIRENTutorial2_0".
        string audioName = !string.IsNullOrEmpty(currentStep.audio) ? currentStep.audio : $"{currentTutorialKey}_{currentStepIndex}";
        string fullPath = audioPath + langPath + "/" + audioName;

        AudioClip clip = Resources.Load<AudioClip>(fullPath);

        // A missing clip only logs; the step still runs without audio.
        if (clip == null)
        {
            Debug.LogWarning($"<color=orange>[RENRIRENTutorialGuideManager]</color> Audio nicht gefunden: {fullPath}");
        }

        return clip; 
    }

    /// <summary>
    /// Elapsed time accumulates per frame and as many characters are emitted as it covers, so slow
    /// frames keep pace: at 0.035 s per character a 0.1 s frame emits 2 characters and carries 0.03
    /// s.
    /// </summary>
    private IEnumerator TypeText(string text, float speed)
    {
        bodyText.text = "";
        float timer = 0f;
        int charIndex = 0;

        while (charIndex < text.Length)
        {
            timer += Time.deltaTime;

            while (timer >= speed && charIndex < text.Length)
            {
                bodyText.text += text[charIndex];
                charIndex++;
                timer -= speed;
            }

            yield return null;
        }

        // Reached only when typing runs to the end; CompleteTyping sets the flag when Space cuts
        // it short.
        bodyFullyTyped = true;
    }

    private IEnumerator AutoNextAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        AdvanceStep();
    }
    /// <summary>
    /// Shared by the timer and Space; ShowCurrentStep stops the old timer before starting a new
    /// one.
    /// </summary>
    private void AdvanceStep()
    {
        currentStepIndex++;
        ShowCurrentStep();
    }

    // =========================================================
    // TUTORIAL-ABBRUCH & ABSCHLUSS
    // =========================================================

    void Update()
    {
        // Space is ignored when no tutorial is running.
        if (!IsRenrirenTutorialActive) return;

        if (Input.GetKeyDown(KeyCode.Space))
        {
            // Während Text ins Textfeld getippt wird, steuert das Tutorial die Leertaste nicht.
            if (IsTypingInInputField()) return;

            // Zweimaliges Drücken (direkt nacheinander) ist dennoch möglich: der Text
            // wird erst vollständig eingeblendet; ein weiteres Leertasten wechselt danach
            // erst den Schritt.
            if (!bodyFullyTyped)
            {
                Debug.Log($"<color=cyan>[RENRIRENTutorialGuideManager]</color> Text von Schritt {currentStepIndex} ('{currentTutorialKey}') per Leertaste sofort eingeblendet.");
                CompleteTyping();
                return;
            }

            Debug.Log($"<color=cyan>[RENRIRENTutorialGuideManager]</color> Schritt {currentStepIndex} von '{currentTutorialKey}' per Leertaste übersprungen.");
            AdvanceStep();
        }
    }

    // Blendet die komplette Restnachricht sofort ein (animiertes Tippen stoppen).
    private void CompleteTyping()
    {
        if (typingCoroutine != null)
        {
            StopCoroutine(typingCoroutine);
            typingCoroutine = null;
        }
        // Shows the full body of the current step, replacing whatever part was typed so far.
        if (bodyText != null) bodyText.text = currentBodyText;
        bodyFullyTyped = true;
    }

    // True, wenn das aktuell fokussierte UI-Element ein Texteingabefeld ist – die
    // Leertaste gehört in dem Fall dem Text, statt das Tutorial zu steuern.
    private static bool IsTypingInInputField()
    {
        var go = UnityEngine.EventSystems.EventSystem.current != null
            ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject
            : null;
        if (go == null) return false;
        var field = go.GetComponentInParent<TMP_InputField>();
        // A selected but unfocused field does not block the key.
        return field != null && field.isFocused;
    }

    /// Beendet die AKTUELLE Einblendung (z. B. nach der letzten Frage des Ablaufs) –
    /// bewusst ohne ein konkretes Tutorial zu benennen.
    public void FinishCurrentTutorial()
    {
        // The key is captured first because HideTutorialUI clears it, yet both marking and the
        // event need it.
        string finished = currentTutorialKey;
        Debug.Log($"<color=green>[RENRIRENTutorialGuideManager]</color> Einblendung beendet: {finished}");
        StopPlayback();
        MarkTutorialSeen(finished);
        HideTutorialUI();
        // Raised after the UI is hidden and the active flag cleared, so a handler can start the
        // next tutorial right away.
        RenrirenTutorialFinished?.Invoke(finished);
    }

    public void MarkTutorialFinished(string key)
    {
        var data = ToolSessionData.Instance;
        // Without session data or with an empty key, nothing is marked or saved.
        if (data == null || string.IsNullOrEmpty(key)) return;
        SetTutorialFinishedInDto(key, data);
        // Keys not matched in SetTutorialFinishedInDto leave the DTO unchanged but still trigger a
        // save.
        SaveProgress(key);
        Debug.Log($"<color=green>[RENRIRENTutorialGuideManager]</color> Tutorial als abgeschlossen markiert: {key}");
    }

    /// Bricht eine LAUFENDE Einblendung ab (z. B. weil der Spieler das
    /// Tutorial-Szenario verlässt, bevor das finale Promptfeld erscheint –
    /// sonst bliebe das Panel ewig stehen). Markiert das Tutorial NICHT als
    /// gesehen/fertig, damit es beim eigentlichen Szenario-Teil erneut sauber
    /// im Ablauf erscheint.
    public void StopActiveTutorial()
    {
        // Without a running tutorial there is nothing to stop, and no key is marked.
        if (!IsRenrirenTutorialActive) return;

        Debug.Log($"<color=orange>[RENRIRENTutorialGuideManager]</color> Tutorial abgebrochen: {currentTutorialKey}");
        StopPlayback();
        HideTutorialUI();
    }

    /// Gemeinsamer Teil beider Abschluss-Pfade: UI ausblenden, Portrait
    /// freigeben, Guard zurücksetzen.
    private void HideTutorialUI()
    {
        if (tutorialPanel != null) tutorialPanel.SetActive(false);
        if (guidePortraitImage != null) guidePortraitImage.texture = null;
        // The portrait texture reference is removed before the studio is cleared.
        GuidePortraitStudio.Clear();
        IsRenrirenTutorialActive = false;
        // Cleared so a later finish cannot mark or report a stale key.
        currentTutorialKey = null;
    }

    private void StopPlayback()
    {
        if (typingCoroutine != null) StopCoroutine(typingCoroutine);
        if (autoNextCoroutine != null) StopCoroutine(autoNextCoroutine);

        // Stops the voice clip along with the typing and auto-next coroutines.
        if (tutorialAudioSource != null) tutorialAudioSource.Stop();
    }


    private async Task SaveProgress(string key)
    {
        ApiService api = ApiService.Instance;
        if (api != null)
        {
            Debug.Log("[RENRIRENTutorialGuideManager] Fortschritt gespeichert für: " + key);
            // Sends the whole session DTO, not just this key; without an ApiService the change
            // stays only in memory.
            await api.UpdateToolInstanceAsync(ToolSessionData.Instance);
        }
    }

    // Hilfsmethode, die das passende TutorialFinished-Flag im DTO setzt
    private void SetTutorialFinishedInDto(string key, FullToolInstanceDto dto)
    {
        // Maps each known key to its flag; other keys fall through unchanged, and
        // IsTutorialFinished reads the same set of keys.
        switch (key)
        {
            case "RENRIRENTutorial1": dto.RenrirenTutorial1Finished = true; break;
            case "RENRIRENTutorial2": dto.RenrirenTutorial2Finished = true; break;
            case "RENRIRENTutorial3": dto.RenrirenTutorial3Finished = true; break;
            case "RENRIRENTutorial3.1": dto.RenrirenTutorial3_1Finished = true; break;
            case "RENRIRENTutorial4": dto.RenrirenTutorial4Finished = true; break;
            case "RENRIRENTutorial5": dto.RenrirenTutorial5Finished = true; break;
            case "RENRIRENTutorial6": dto.RenrirenTutorial6Finished = true; break;
            case "RENRIRENTutorial6_1": dto.RenrirenTutorial6_1Finished = true; break;
            case "RENRIRENTutorial7": dto.RenrirenTutorial7Finished = true; break;
            case "RENRIRENTutorial8": dto.RenrirenTutorial8Finished = true; break;
            case "RENRIRENTutorial9": dto.RenrirenTutorial9Finished = true; break;
            case "RENRIRENTutorial10": dto.RenrirenTutorial10Finished = true; break;
            default:
                break;
        }
    }
    
    // Tutorials, die gesehen wurden, vermerken, um fehlerhaftes erneutes Starten zu verhindern
    public bool IsTutorialSeen(string key)
    {
        var data = ToolSessionData.Instance;
        // A missing list or empty key counts as not seen.
        if (data?.SeenRenrirenTutorials == null || string.IsNullOrEmpty(key)) return false;
        return data.SeenRenrirenTutorials.Contains(key);
    }

    private void MarkTutorialSeen(string key)
    {
        var data = ToolSessionData.Instance;
        if (data == null || string.IsNullOrEmpty(key)) return;
        // The list is created on first use.
        data.SeenRenrirenTutorials ??= new List<string>();
        // A key already present is not added again and causes no second save.
        if (data.SeenRenrirenTutorials.Contains(key)) return;

        data.SeenRenrirenTutorials.Add(key);
        SaveProgress(key);
        Debug.Log($"<color=green>[RENRIRENTutorialGuideManager]</color> Tutorial als gesehen vermerkt: {key}");
    }

    // Prüft, ob ein Tutorial als fertig markiert ist
    public bool IsTutorialFinished(string key)
    {
        var data = ToolSessionData.Instance;
        if (data == null) return false;

        // Keys without a flag return false, so such tutorials are held back only by the seen list.
        switch (key)
        {
            case "RENRIRENTutorial1": return data.RenrirenTutorial1Finished;
            case "RENRIRENTutorial2": return data.RenrirenTutorial2Finished;
            case "RENRIRENTutorial3": return data.RenrirenTutorial3Finished;
            case "RENRIRENTutorial3.1": return data.RenrirenTutorial3_1Finished;
            case "RENRIRENTutorial4": return data.RenrirenTutorial4Finished;
            case "RENRIRENTutorial5": return data.RenrirenTutorial5Finished;
            case "RENRIRENTutorial6": return data.RenrirenTutorial6Finished;
            case "RENRIRENTutorial6_1": return data.RenrirenTutorial6_1Finished;
            case "RENRIRENTutorial7": return data.RenrirenTutorial7Finished;
            case "RENRIRENTutorial8": return data.RenrirenTutorial8Finished;
            case "RENRIRENTutorial9": return data.RenrirenTutorial9Finished;
            case "RENRIRENTutorial10": return data.RenrirenTutorial10Finished;
            default: return false;
        }
    }
}

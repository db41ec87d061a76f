/*
 * Runs one tutorial at a time. Each tutorial's steps come from a JSON resource and appear in a
 * single canvas as typed-out text with optional voice audio. Steps advance either automatically or
 * when Space is pressed. TryStartTutorial sets the shared step list, the index and
 * IsTutorialActive, then calls ShowCurrentStep. ShowCurrentStep skips steps whose condition fails,
 * picks German or English text, plays the clip, and starts a typing coroutine plus an auto-next
 * coroutine timed to cover both audio and typing. NextStep advances the index until the list runs
 * out, which calls FinishCurrentTutorial; that stops everything, records and uploads progress,
 * fires key-specific world triggers, raises TutorialFinished and, after waitAfterFinish, hides the
 * canvas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using TMPro;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Zentraler Manager für Tutorials. 
/// Greift auf Schritt-Ebene auf das Sub-Array 'steps' der TextEntry zu.
/// </summary>
public class TutorialManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake; any later instance destroys its own GameObject and never becomes
    /// Instance.
    /// </summary>
    public static TutorialManager Instance { get; private set; }
    /// <summary>
    /// Raised with the finished key by both finish methods while the canvas is still visible and
    /// IsTutorialActive is still true.
    /// </summary>
    public static event Action<string> TutorialFinished;

    [Header("Settings")]
    [SerializeField] private float typingSpeed = 0.035f; 
    /// <summary>
    /// Extra seconds after audio and typing are both done before auto-advancing, used only when a
    /// step's delayAfter is not positive.
    /// </summary>
    [SerializeField] private float autoNextDelay = 2.0f;
    /// <summary>
    /// Resources folder prefix; clips load from prefix + two-letter upper-case language + "/" +
    /// name, e.g. "audio/DE/Introduction_0".
    /// </summary>
    [SerializeField] private string audioPath = "audio/";

    /// <summary>
    /// Replaced by reference with the entry's steps list on each successful start.
    /// </summary>
    private List<TextStep> currentSteps = new List<TextStep>();

    [Header("Guide")]
    [SerializeField] private GameObject tutorialCanvas1;
    [SerializeField] private TextMeshProUGUI titleText1;
    [SerializeField] private TextMeshProUGUI bodyText1;
    
    [Header("Sprechblasen-Panel")]
    [Tooltip("Verschiebt die Dialogbox (das Panel mit Titel/Fließtext, Elternobjekt von titleText1) nach rechts, in Anchored-Position-Einheiten. Das Panel selbst hängt per RectTransform-Pivot/-Anker exakt über dem Guide (siehe UIFollowTarget) - dieser Offset verschiebt es nur zusätzlich zur Seite.")]
    [SerializeField] private float dialogBoxRightOffset = 0f;
    [Tooltip("Verschiebt die Dialogbox zusätzlich nach unten, in Anchored-Position-Einheiten (positiver Wert = weiter unten).")]
    [SerializeField] private float dialogBoxDownOffset = 0f;
    /// <summary>
    /// Parent RectTransform of titleText1, the panel the two offsets move.
    /// </summary>
    private RectTransform dialogBoxRect;
    /// <summary>
    /// Seconds the canvas stays up after finishing; TryStartTutorial overwrites it with its
    /// waitTime on every call.
    /// </summary>
    [SerializeField] private float waitAfterFinish = 0f;
    
    [Header("Audio Setup")]
    [SerializeField] private AudioSource tutorialAudioSource;
    /// <summary>
    /// Created once, lazily, when the assigned source is not active and enabled; reused for all
    /// later steps.
    /// </summary>
    private AudioSource fallbackAudioSource;

    /// <summary>
    /// Stays null if the resource is missing, which makes every TryStartTutorial return
    /// immediately.
    /// </summary>
    private TextData textData;
    /// <summary>
    /// Kept so CompleteTyping can show the whole body at once.
    /// </summary>
    private string currentBodyText = ""; 
    private string currentTutorialKey;
    /// <summary>
    /// Index into currentSteps; reaching Count is how ShowCurrentStep detects the end.
    /// </summary>
    private int currentStepIndex;
    private Coroutine typingCoroutine;
    /// <summary>
    /// Both handles are kept so a new step or a finish can stop the old timers before they fire.
    /// </summary>
    private Coroutine autoNextCoroutine; 
    /// <summary>
    /// Decides whether Space reveals the rest of the text or advances to the next step.
    /// </summary>
    private bool bodyFullyTyped;
    /// <summary>
    /// While true, Update ignores Space and FinishCurrentTutorial returns at once.
    /// </summary>
    private bool isFinishing; // Tutorial beendet, der Canvas bleibt nur noch waitAfterFinish stehen

    [Header("Interaktions-Ausnahmen")]
    [Tooltip("Tutorial-Keys, die SOFORT starten sollen, sobald der Guide am Ziel ankommt (ohne E zu drücken).")]
    [SerializeField] private List<string> immediateStartTutorialKeys = new List<string>();

    /// <summary>
    /// Both the canvas and its texts are assigned from the single serialized canvas and texts on
    /// each start.
    /// </summary>
    private GameObject activeCanvas;
    private TextMeshProUGUI activeTitleText;
    private TextMeshProUGUI activeBodyText;
    /// <summary>
    /// True from a successful start until the finish delay has elapsed; while true, new start
    /// requests are ignored.
    /// </summary>
    public static bool IsTutorialActive { get; private set; } = false;
    /// <summary>
    /// Null if the canvas has no UIFollowTarget, in which case SetCanvasTarget does nothing.
    /// </summary>
    private UIFollowTarget canvasFollowScript;

    
    /// <summary>
    /// False for a null list or an empty key; otherwise a case-sensitive membership test.
    /// </summary>
    public bool ShouldStartImmediately(string tutorialKey)
    {
        if (immediateStartTutorialKeys == null || string.IsNullOrEmpty(tutorialKey))
            return false;
            
        return immediateStartTutorialKeys.Contains(tutorialKey);
    }

    private void Awake()
    {
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }
        
        // Only the surviving instance gets here, so the JSON is parsed once.
        LoadTutorialsFromJSON();
        if (tutorialCanvas1 != null)
            tutorialCanvas1.SetActive(false);
            
        // May still end up null; GetPlayableAudioSource then supplies a source of its own.
        if(tutorialAudioSource == null)
            tutorialAudioSource = GetComponent<AudioSource>();

        if (tutorialCanvas1 != null)
        {
            canvasFollowScript = tutorialCanvas1.GetComponent<UIFollowTarget>();
        }
        if (titleText1 != null)
            dialogBoxRect = titleText1.transform.parent as RectTransform;
        ApplyDialogBoxRightOffset();

        // Runs after the canvas is deactivated; it still reaches the hidden children because it
        // includes inactive ones.
        ApplyAlwaysOnTop(tutorialCanvas1);
    }

    private void Update()
    {
        // Space does nothing between tutorials or during the post-finish wait.
        if (!IsTutorialActive || isFinishing) return;

        if (Input.GetKeyDown(KeyCode.Space))
        {
            // Keeps a space typed into a focused text field from skipping tutorial text.
            if (IsTypingInInputField()) return;

            if (!bodyFullyTyped)
            {
                Debug.Log($"<color=cyan>[TutorialManager]</color> Text von Schritt {currentStepIndex} ('{currentTutorialKey}') per Leertaste sofort eingeblendet.");
                CompleteTyping();
            }
            else
            {
                Debug.Log($"<color=cyan>[TutorialManager]</color> Schritt {currentStepIndex} von '{currentTutorialKey}' per Leertaste übersprungen.");
                NextStep();
            }
        }
    }

    /// <summary>
    /// Only the typing coroutine stops; the auto-next timer keeps its original delay, so revealing
    /// early does not advance sooner.
    /// </summary>
    private void CompleteTyping()
    {
        if (typingCoroutine != null)
        {
            StopCoroutine(typingCoroutine);
            typingCoroutine = null;
        }

        if (activeBodyText != null)
            activeBodyText.text = currentBodyText;

        bodyFullyTyped = true;
    }

    /// <summary>
    /// True only when the EventSystem's selected object sits under a TMP_InputField that currently
    /// has focus.
    /// </summary>
    private static bool IsTypingInInputField()
    {
        var current = EventSystem.current;
        var selected = current != null ? current.currentSelectedGameObject : null;
        if (selected == null) return false;
        var input = selected.GetComponentInParent<TMP_InputField>();
        return input != null && input.isFocused;
    }

    /// <summary>
    /// Makes the panel draw over world geometry. TMP texts switch to the Overlay variant of their
    /// own shader. Every other Graphic, inactive ones included, gets a new UI/AlwaysOnTop material.
    /// </summary>
    private static void ApplyAlwaysOnTop(GameObject root)
    {
        if (root == null) return;

        Shader alwaysOnTop = Shader.Find("UI/AlwaysOnTop");
        if (alwaysOnTop == null)
            Debug.LogWarning("<color=orange>[TutorialManager]</color> Shader 'UI/AlwaysOnTop' nicht gefunden – Panel-Grafiken bleiben normal tiefengetestet.");

        foreach (var g in root.GetComponentsInChildren<Graphic>(true))
        {
            if (g is TMP_Text tmpText)
            {
                // fontMaterial gives this text its own material instance, so the shader swap
                // leaves other texts on the same font asset alone.
                Material mat = tmpText.fontMaterial;
                string shaderName = mat.shader.name;
                // A name already containing "Overlay" is looked up unchanged; e.g.
                // "TextMeshPro/Distance Field" becomes "TextMeshPro/Distance Field Overlay".
                string overlayName = shaderName.Contains("Overlay") ? shaderName : shaderName + " Overlay";
                Shader overlay = Shader.Find(overlayName);
                if (overlay != null)
                    mat.shader = overlay;
                else
                    Debug.LogWarning($"<color=orange>[TutorialManager]</color> Kein Overlay-Gegenstück zu Shader '{shaderName}' gefunden – dieser Text bleibt normal tiefengetestet.");
            }
            else if (alwaysOnTop != null)
            {
                // Each graphic gets its own material instance.
                g.material = new Material(alwaysOnTop);
            }
        }
    }

    private void ApplyDialogBoxRightOffset()
    {
        if (dialogBoxRect == null) return;

        Vector2 pos = dialogBoxRect.anchoredPosition;
        pos.x = dialogBoxRightOffset;
        pos.y = -dialogBoxDownOffset;
        dialogBoxRect.anchoredPosition = pos;
    }
    
    /// <summary>
    /// Forwards the target to UIFollowTarget, which moves the canvas immediately and then every
    /// LateUpdate.
    /// </summary>
    public void SetCanvasTarget(Transform targetTransform)
    {
        if (canvasFollowScript != null)
        {
            canvasFollowScript.SetTarget(targetTransform); 
        }
    }

  

    private void LoadTutorialsFromJSON()
    {
        TextAsset jsonFile = Resources.Load<TextAsset>("Tutorials");
        if (jsonFile != null)
        {
            // JsonUtility fills TextData's serializable fields; the log below reads entries.Count.
            textData = JsonUtility.FromJson<TextData>(jsonFile.text);
            Debug.Log($"<color=cyan>[TutorialManager]</color> JSON erfolgreich geladen. Einträge: {textData.entries.Count}");
        }
        else
        {
            Debug.LogError("<color=red>[TutorialManager]</color> Tutorials.json nicht in Resources gefunden!");
        }
    }

    public void TryStartTutorial(string key, float waitTime = 0f)
    {
        Debug.Log($"<color=white>[TutorialManager]</color> Anfrage: Start Tutorial <b>{key}</b>");

        // Also ignored during the waitAfterFinish tail, since IsTutorialActive stays true until
        // the tail ends.
        if (textData == null || IsTutorialActive) return;
        waitAfterFinish = waitTime;
        // First match wins; later entries with the same key are never used.
        TextEntry entry = textData.entries.FirstOrDefault(e => e.key == key);
        if (entry != null)
        {
            activeCanvas = tutorialCanvas1;
            activeTitleText = titleText1;
            activeBodyText = bodyText1;

            currentTutorialKey = key;
            currentSteps = entry.steps;
            currentStepIndex = 0;
            // Set before ShowCurrentStep; if every step's condition fails, ShowCurrentStep
            // finishes straight away within this call.
            IsTutorialActive = true;
            waitAfterFinish = waitTime;
            
            if (activeCanvas != null) activeCanvas.SetActive(true);
            Debug.Log($"<color=green>[TutorialManager]</color> Tutorial gestartet: {key}");
            ShowCurrentStep();
        }
        else
        {
            Debug.LogError($"<color=red>[TutorialManager]</color> Key '{key}' nicht in JSON gefunden!");
        }
    }

    private void ShowCurrentStep()
    {
        // Skips failing steps in order; with steps [A, B(DiaryUnlocked), C] and the diary locked,
        // index 1 moves on to 2.
        while (currentStepIndex < currentSteps.Count && !IsStepConditionMet(currentSteps[currentStepIndex]))
        {
            Debug.Log($"<color=cyan>[TutorialManager]</color> Schritt {currentStepIndex} von '{currentTutorialKey}' übersprungen (Bedingung '{currentSteps[currentStepIndex].condition}' nicht erfüllt).");
            currentStepIndex++;
        }

        // Covers both an empty step list and every remaining step being skipped.
        if (currentStepIndex >= currentSteps.Count)
        {
            Debug.Log("<color=cyan>[TutorialManager]</color> Alle Schritte beendet.");
            FinishCurrentTutorial(); 
            return;
        }

        // Stops the previous step's timers so an old auto-next cannot skip the step being shown.
        if (typingCoroutine != null) StopCoroutine(typingCoroutine);
        if (autoNextCoroutine != null) StopCoroutine(autoNextCoroutine);

        // The first two letters of the locale code are lower-cased, e.g. "de-AT" gives "de"; any
        // language other than "de" shows English text.
        string lang = "de";
        if (UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale != null)
            lang = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code.Substring(0, 2).ToLower();

        TextStep step = currentSteps[currentStepIndex];

        string tTitle = (lang == "de") ? step.title.de : step.title.en;
        string tBody = (lang == "de") ? step.body.de : step.body.en;

        activeTitleText.text = tTitle;

        // LoadStepAudio first stops and clears the previous clip, so voices never overlap.
        AudioClip currentClip = LoadStepAudio();
        float audioDuration = currentClip != null ? currentClip.length : 0f;

        if (currentClip != null)
        {
            AudioSource source = GetPlayableAudioSource();
            source.clip = currentClip;
            source.Play();
            Debug.Log($"<color=yellow>[TutorialManager]</color> Audio geladen: {currentClip.name} ({audioDuration}s)");
        }

        // Result is seconds per character and depends on TestSessionManager's mode.
        float typingSpeed = CalculateTypingSpeed(tBody, audioDuration);

        currentBodyText = tBody;
        bodyFullyTyped = false;
        typingCoroutine = StartCoroutine(TypeText(tBody, typingSpeed));

        // A positive delayAfter replaces the default autoNextDelay.
        float delay = (step.delayAfter > 0) ? step.delayAfter : this.autoNextDelay;

        // E.g. 100 characters at 0.035 s take 3.5 s; with a 5 s clip and 2 s delay, the step
        // auto-advances after 7 s.
        float typingCompleteAfter = typingSpeed * tBody.Length;
        autoNextCoroutine = StartCoroutine(AutoNextAfterDelay(Mathf.Max(audioDuration, typingCompleteAfter) + delay));
    }

    /// <summary>
    /// Steps with an empty or whitespace condition always show. Diary state comes from DiaryManager
    /// if it exists, else ToolSessionData, else false.
    /// </summary>
    private bool IsStepConditionMet(TextStep step)
    {
        if (step == null || string.IsNullOrWhiteSpace(step.condition)) return true;

        bool diaryUnlocked = DiaryManager.Instance != null
            ? DiaryManager.Instance.IsDiaryUnlocked
            : ToolSessionData.Instance != null && ToolSessionData.Instance.DiaryUnlocked;

        // Matching is case-sensitive after trimming; any other value shows the step and logs a
        // warning.
        switch (step.condition.Trim())
        {
            case "DiaryNotUnlocked": return !diaryUnlocked;
            case "DiaryUnlocked": return diaryUnlocked;
            default:
                Debug.LogWarning($"<color=orange>[TutorialManager]</color> Unbekannte Schritt-Bedingung '{step.condition}' in '{currentTutorialKey}' – Schritt wird trotzdem gezeigt.");
                return true;
        }
    }

    private float CalculateTypingSpeed(string body, float audioDuration)
    {
        // Empty body returns the serialized default and avoids dividing by zero in the cases
        // below.
        if (body.Length == 0) return typingSpeed;

        switch (TestSessionManager.TextSpeedMode)
        {
            case TestSessionManager.TutorialTextSpeedMode.FixedPerCharacter:
                return TestSessionManager.FixedCharacterSpeed;

            case TestSessionManager.TutorialTextSpeedMode.FixedPerStep:
                // E.g. a 5 s step duration over 100 characters gives 0.05 s per character.
                return TestSessionManager.FixedStepDuration / body.Length;

            case TestSessionManager.TutorialTextSpeedMode.MatchAudio:
            default:
                if (audioDuration <= 0f) return typingSpeed;
                // Aims to finish typing half a second before the clip ends: 10 s over 190
                // characters gives 9.5 / 190 = 0.05 s. The clamp keeps the result between 0.001
                // and 0.5 s.
                float calculated = Mathf.Max(0.1f, audioDuration - 0.5f) / body.Length;
                return Mathf.Clamp(calculated, 0.001f, 0.5f);
        }
    }

    /// <summary>
    /// Prefers the assigned source when it is active and enabled. Otherwise it uses a 2D source
    /// added once to this GameObject, copying the assigned source's volume, mixer group and
    /// priority when it exists.
    /// </summary>
    private AudioSource GetPlayableAudioSource()
    {
        if (tutorialAudioSource != null && tutorialAudioSource.isActiveAndEnabled)
            return tutorialAudioSource;

        if (fallbackAudioSource == null)
        {
            fallbackAudioSource = gameObject.AddComponent<AudioSource>();
            fallbackAudioSource.playOnAwake = false;
            fallbackAudioSource.spatialBlend = 0f;
            if (tutorialAudioSource != null)
            {
                fallbackAudioSource.volume = tutorialAudioSource.volume;
                fallbackAudioSource.outputAudioMixerGroup = tutorialAudioSource.outputAudioMixerGroup;
                fallbackAudioSource.priority = tutorialAudioSource.priority;
            }
            Debug.LogWarning("<color=orange>[TutorialManager]</color> Die verdrahtete TutorialAudioSource war deaktiviert (sie hängt unter dem Spieler, der z.B. beim Hinsetzen abgeschaltet wird) – die Stimme läuft ab jetzt über eine eigene Quelle am TutorialManager.");
        }

        return fallbackAudioSource;
    }

    
    /// <summary>
    /// Stops and clears both sources because either one may have played the last clip.
    /// </summary>
    private void StopTutorialAudio()
    {
        if (tutorialAudioSource != null)
        {
            tutorialAudioSource.Stop();
            tutorialAudioSource.clip = null;
        }

        if (fallbackAudioSource != null)
        {
            fallbackAudioSource.Stop();
            fallbackAudioSource.clip = null;
        }
    }
    /// <summary>
    /// Loads this step's clip: step.audio if set, else "&lt;key&gt;_&lt;index&gt;", e.g.
    /// "Introduction_2" under "audio/EN/". If the clip is missing it returns null, and the step
    /// runs silently with timing based only on typing.
    /// </summary>
    private AudioClip LoadStepAudio()
    {
        StopTutorialAudio();
        string langCode = "DE"; 
    
        if (UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale != null)
        {
            langCode = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code
                .Substring(0, 2).ToUpper();
        }

        TextStep step = currentSteps[currentStepIndex];

        string audioName = !string.IsNullOrEmpty(step.audio)
            ? step.audio
            : $"{currentTutorialKey}_{currentStepIndex}";


        string path = audioPath + langCode + "/" + audioName;
        AudioClip clip = Resources.Load<AudioClip>(path);

        if (clip == null)
        {
            Debug.LogWarning($"<color=orange>[TutorialManager]</color> Audio nicht gefunden: {path}");
        }

        return clip;
    }

    /// <summary>
    /// Adds frame time to a timer and appends as many characters as the timer covers, so slow
    /// frames add several. E.g. speed 0.035 and a 0.1 s frame add two characters and keep 0.03 s.
    /// </summary>
    private IEnumerator TypeText(string text, float speed)
    {
        // Starts empty; each character is appended to the live text.
        activeBodyText.text = "";

      
        float timer = 0f;
        int charIndex = 0;

        while (charIndex < text.Length)
        {
            timer += Time.deltaTime;

            
            while (timer >= speed && charIndex < text.Length)
            {
                activeBodyText.text += text[charIndex];
                charIndex++;
                // Leftover time carries into the next frame, so the average rate stays at one
                // character per speed.
                timer -= speed;
            }

            yield return null;
        }

        // Not reached when CompleteTyping stops the coroutine; that method sets the flag itself.
        bodyFullyTyped = true;
        Debug.Log("<color=white>[TutorialManager]</color> Tippen beendet.");
    }

    /// <summary>
    /// Advances once after the delay unless a new step or a finish stops it first.
    /// </summary>
    private IEnumerator AutoNextAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        NextStep();
    }

    /// <summary>
    /// Shared by Space and the auto timer; ShowCurrentStep handles running past the last step.
    /// </summary>
    private void NextStep()
    {
        currentStepIndex++;
        ShowCurrentStep();
    }

    /// <summary>
    /// async void, so callers return before the canvas hides. A second call during the
    /// waitAfterFinish tail returns at the isFinishing check.
    /// </summary>
    public async void FinishCurrentTutorial()
    {
        if (isFinishing) return; // schon beendet, der Canvas steht nur noch waitAfterFinish
        
        if (GuideManager.Instance != null)
        {
            GuideManager.Instance.UpdateGuidePositionInSessionAsync();
        }
        
        // Copied because currentTutorialKey is cleared after the wait.
        string finishedKey = currentTutorialKey;

        Debug.Log($"<color=green>[TutorialManager]</color> Beende Tutorial: {finishedKey}");

        if (typingCoroutine != null) StopCoroutine(typingCoroutine);
        if (autoNextCoroutine != null) StopCoroutine(autoNextCoroutine);
        StopTutorialAudio();

        // Key-specific effects run only when session data exists. Each case sets canvas flags or
        // named world triggers, then calls SaveProgress to mark and upload. Keys without a case
        // are marked in the DTO but not uploaded here.
        if (ToolSessionData.Instance != null && !string.IsNullOrEmpty(finishedKey))
        {
            SetTutorialFinishedInDto(finishedKey, ToolSessionData.Instance);
            switch (finishedKey)
            {
     
                case "Introduction":
                    if (WorldObjectManager.Instance != null)
                    {
                        WorldObjectManager.Instance.TriggerObject("StartTrigger2", true);
                    }
                    SaveProgress(finishedKey);
                    break;

                case "Introduction2":
                    if (WorldObjectManager.Instance != null)
                    {
                        WorldObjectManager.Instance.TriggerObject("extendedTrigger", true);
                    }
                    SaveProgress(finishedKey);
                    break;
                case "DesktopTutorial":
                    SaveProgress(finishedKey);   
                    break;
                case "Principle2Tutorial2":
                    SaveProgress(finishedKey);   
                    break;
                

                case "FirstRoomTutorial":
                    WorldObjectManager.Instance.TriggerObject("theoryIntroductionFinished", true);
                    WorldObjectManager.Instance.TriggerObject("door first", false);
                    SaveProgress(finishedKey);   
                    break;
                case "Principle1Tutorial":
                    // The flag is set before RefreshCanvasesFromSession so the refresh reads the
                    // new value.
                    ToolSessionData.Instance.Principle1CanvasActive = true;
                    PrincipleManager.Instance.RefreshCanvasesFromSession();
                    if (WorldObjectManager.Instance != null)
                    {
                        WorldObjectManager.Instance.TriggerObject("theorydoor", false);
                    }
                    SaveProgress(finishedKey);   
                    break;
                case "Principle1Tutorial2":
                    SaveProgress(finishedKey);
                    break;
                case "Principle1Tutorial3":
                    if (WorldObjectManager.Instance != null)
                    {
                        // Runs only when Principle1Tutorial is recorded as finished and
                        // Principle2Tutorial is not.
                        if (IsTutorialFinished("Principle1Tutorial") && !IsTutorialFinished("Principle2Tutorial"))
                        {
                            WorldObjectManager.Instance.TriggerObject("principle 1 - 2 door", false);
                            WorldObjectManager.Instance.TriggerObject("Principle2trigger", true);
                        }
                    }
                    SaveProgress(finishedKey);
                    break;


                case "Principle2Tutorial":
                    ToolSessionData.Instance.Principle2CanvasActive = true;
                    PrincipleManager.Instance.RefreshCanvasesFromSession(); 
                    SaveProgress(finishedKey);
                    break;

                case "Principle2Tutorial3":
                    if (WorldObjectManager.Instance != null)
                    {
                        WorldObjectManager.Instance.TriggerObject("principle 2 - 3 door", false);
                    }
                    SaveProgress(finishedKey);
                    break;


                case "Principle3Tutorial":
                    if (WorldObjectManager.Instance != null)
                    {
                        ToolSessionData.Instance.Principle3CanvasActive = true;
                        PrincipleManager.Instance.RefreshCanvasesFromSession();
                        WorldObjectManager.Instance.TriggerObject("principle3trigger2", true);
                    }
                    SaveProgress(finishedKey);
                    break;

                case "Principle3Tutorial2":
                    if (WorldObjectManager.Instance != null)
                    {
                        WorldObjectManager.Instance.TriggerObject("principle 1 - 3 door", false);
                    }
                    SaveProgress(finishedKey);
                    break;
                case "Principle3Tutorial3":
                    if (WorldObjectManager.Instance != null)
                    {
                        WorldObjectManager.Instance.TriggerObject("principle3key", true);
                    }
                    SaveProgress(finishedKey);
                    break;  
                
                
                case "Principle4Tutorial":
                    ToolSessionData.Instance.Principle4CanvasActive = true;
                    PrincipleManager.Instance.RefreshCanvasesFromSession(); 
                    SaveProgress(finishedKey);
                    break;
            }
        }
       
        // Listeners run while IsTutorialActive is still true, so a TryStartTutorial from a handler
        // is ignored.
        TutorialFinished?.Invoke(finishedKey);
    
        // Blocks Space handling and repeat finishes during the wait.
        isFinishing = true;
        if (waitAfterFinish > 0)
            await Task.Delay(Mathf.RoundToInt(waitAfterFinish * 1000));
    
        if (activeCanvas != null)  activeCanvas.SetActive(false);
        // Cleared only after the wait, so new tutorials can start only from here on.
        IsTutorialActive = false;
        isFinishing = false;
        currentTutorialKey = null;
    }
    
    /// <summary>
    /// Ends a tutorial named by the caller. It stops timers and audio, saves, raises the event and
    /// waits like the normal path, but without the isFinishing guard or per-key triggers. If
    /// nextTutorialKey is given, that tutorial starts after 200 ms.
    /// </summary>
    public async void FinishCurrentTutorialExternCall(string nextTutorialKey, string currentTutorialKeyExtern)
    {

        currentTutorialKey = currentTutorialKeyExtern;
        if (typingCoroutine != null) StopCoroutine(typingCoroutine);
        if (autoNextCoroutine != null) StopCoroutine(autoNextCoroutine);
        StopTutorialAudio();
        SaveProgress(currentTutorialKeyExtern);
        TutorialFinished?.Invoke(currentTutorialKeyExtern);
    
        isFinishing = true;
        if (waitAfterFinish > 0)
            await Task.Delay(Mathf.RoundToInt(waitAfterFinish * 1000));
    
        if (activeCanvas != null)  activeCanvas.SetActive(false);
        IsTutorialActive = false;
        isFinishing = false;
        currentTutorialKey = null;
        if (!string.IsNullOrEmpty(nextTutorialKey)) 
        {
            
            // Wait a brief moment before starting the next one so it doesn't clash visually.
            await Task.Delay(200);
            currentTutorialKey = nextTutorialKey;
            // Called with the default waitTime of 0, so that tutorial hides as soon as it
            // finishes.
            TryStartTutorial(nextTutorialKey);
        }
    }

    /// <summary>
    /// Marks the key and uploads the whole session object through ApiService. Nothing happens
    /// without session data, and without an ApiService only the local flag changes.
    /// </summary>
    private async Task SaveProgress(string key)
    {
        if (ToolSessionData.Instance == null) return;
        SetTutorialFinishedInDto(key, ToolSessionData.Instance);
        
        var api = ApiService.Instance;
        if (api != null)
        {
            // Logged before the upload completes.
            Debug.Log($"[TutorialManager] Fortschritt gespeichert für: {key}");
            await api.UpdateToolInstanceAsync(ToolSessionData.Instance);
        }
    }

    // Markiert ein Tutorial im DTO als abgeschlossen. Neues Tutorial = dritter Punkt hier
    // (plus ein eigenes Bool-Feld in FullToolInstanceDto/InstanceResumeResponse/GameData).
    private void SetTutorialFinishedInDto(string key, FullToolInstanceDto dto)
    {
        // Unknown keys leave the DTO unchanged.
        switch (key)
        {
            case "HoloMapTutorial": dto.HoloMapTutorialFinished = true; break;
            case "TheoryRoomTutorial": dto.TheoryRoomTutorialFinished = true; break;
            case "Introduction": dto.IntroductionFinished = true; break;
            case "Introduction2": dto.Introduction2Finished = true; break;
            case "ShootTutorial": dto.ShootTutorialFinished = true; break;
            case "InputTutorial": dto.InputTutorialFinished = true; break;
            case "DesktopTutorial": dto.DesktopTutorialFinished = true; break;
            case "FirstRoomTutorial": dto.FirstRoomFinished = true; break;
            case "Principle1Tutorial": dto.Principle1TutorialFinished = true; break;
            case "Principle1Tutorial2": dto.Principle1Tutorial2Finished = true; break;
            case "Principle1Tutorial3": dto.Principle1Tutorial3Finished = true; break;
            case "Principle2Tutorial": dto.Principle2TutorialFinished = true; break;
            case "Principle2Tutorial2": dto.Principle2Tutorial2Finished = true; break;
            case "Principle2Tutorial3": dto.Principle2Tutorial3Finished = true; break;
            case "Principle3Tutorial": dto.Principle3TutorialFinished = true; break;
            case "Principle3Tutorial2": dto.Principle3Tutorial2Finished = true; break;
            case "Principle3Tutorial3": dto.Principle3Tutorial3Finished = true; break;
            case "Principle4Tutorial": dto.Principle4TutorialFinished = true; break;
        }
    }

    /// <summary>
    /// Reads back the flags SetTutorialFinishedInDto writes, so both switches must list the same
    /// keys; false with no session or an unknown key.
    /// </summary>
    public bool IsTutorialFinished(string key)
    {
        var dto = ToolSessionData.Instance;
        if (dto == null) return false;

        switch (key)
        {
            case "HoloMapTutorial": return dto.HoloMapTutorialFinished;
            case "TheoryRoomTutorial": return dto.TheoryRoomTutorialFinished;
            case "Introduction": return dto.IntroductionFinished;
            case "Introduction2": return dto.Introduction2Finished;
            case "ShootTutorial": return dto.ShootTutorialFinished;
            case "InputTutorial": return dto.InputTutorialFinished;
            case "DesktopTutorial": return dto.DesktopTutorialFinished;
            case "FirstRoomTutorial": return dto.FirstRoomFinished;
            case "Principle1Tutorial": return dto.Principle1TutorialFinished;
            case "Principle1Tutorial2": return dto.Principle1Tutorial2Finished;
            case "Principle1Tutorial3": return dto.Principle1Tutorial3Finished;
            case "Principle2Tutorial": return dto.Principle2TutorialFinished;
            case "Principle2Tutorial2": return dto.Principle2Tutorial2Finished;
            case "Principle2Tutorial3": return dto.Principle2Tutorial3Finished;
            case "Principle3Tutorial": return dto.Principle3TutorialFinished;
            case "Principle3Tutorial2": return dto.Principle3Tutorial2Finished;
            case "Principle3Tutorial3": return dto.Principle3Tutorial3Finished;
            case "Principle4Tutorial": return dto.Principle4TutorialFinished;
            default: return false;
        }
    }
}

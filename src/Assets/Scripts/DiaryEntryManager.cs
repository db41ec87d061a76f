/*
 * Backs a diary input column: it takes text from the input field and writes it into the last
 * DiaryPage of the session's Diary, first as problem and then, once the toggle tutorial is
 * finished, as question, then pushes the diary to DiaryManager and the backend. Which field a
 * submit fills is decided from the page's filled fields, the toggle tutorial and
 * Principle8Finished. Prompt and heading texts are bound to localized strings in Awake and are
 * redrawn whenever a string arrives, a submit happens or a tutorial finishes. At the unlock column
 * the first problem lowers a glass wall and starts a guide tutorial once no other tutorial runs,
 * with waypoints chosen from conditional sets. The first-problem trigger fires either at submit or
 * when a configured tutorial finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

public class DiaryEntryManager : MonoBehaviour
{
    [Header("UI Reference")]
    [SerializeField] private TMP_InputField inputField;

    [Header("Prompt-Text (optional, nur falls die Säule den Text wechseln soll)")]
    [Tooltip("Die eigentlichen Texte (Problem/Frage/Abschluss) kommen aus der Localization-Tabelle \"UI\" " +
             "(Keys diary_column_prompt_* und diary_column_heading_*).")]
    [SerializeField] private TextMeshProUGUI promptText;

    [Header("Überschrift (optional, z.B. \"Problem\" / \"Frage\")")]
    [SerializeField] private TextMeshProUGUI headingText;

    [Header("Logic Settings")]
    [Tooltip("Tutorial-Key, dessen Abschluss den Frage-Modus freischaltet (z.B. Principle3Tutorial2).")]
    [SerializeField] private string tutorialToggleKey;

    [Header("Trigger beim ersten Problem")]
    [Tooltip("WorldObjectManager-Key, der ausgelöst wird, sobald zum ersten Mal ein Problem gespeichert wurde. " +
             "Leer lassen = kein Trigger.")]
    [SerializeField] private string firstProblemTriggerKey;

    [Tooltip("Zustand, mit dem der Trigger geschaltet wird (an/aus).")]
    [SerializeField] private bool firstProblemTriggerState = true;

    [Tooltip("Optional: Ist hier ein Tutorial-Key gesetzt (z.B. Principle1Tutorial3), feuert der " +
             "First-Problem-Trigger NICHT sofort beim Absenden, sondern erst wenn dieses Tutorial " +
             "abgeschlossen ist (ausgelöst durch das Aufnehmen des Buches). Leer = sofort beim ersten Problem " +
             "(altes Verhalten).")]
    [SerializeField] private string firstProblemTriggerAfterTutorialKey;

    [Header("Tagebuch-Freischaltung (nur an der Principle-1-Säule setzen)")]
    [Tooltip("WorldObjectManager-Key der Glaswand vor der Vitrine. Leer lassen = diese Säule schaltet kein " +
             "Tagebuch frei.")]
    [SerializeField] private string diaryUnlockGlassWallKey;

    [Tooltip("Tutorial-Key, das der Guide beim Runterfahren startet (z.B. Principle1Tutorial2).")]
    [SerializeField] private string diaryUnlockTutorialKey = "Principle1Tutorial2";

    [Tooltip("Guide-Typ für das Diary-Tutorial. MovingGuide läuft die Wegpunkte ab und dreht sich zum " +
             "Spieler; StaticNPC dreht sich am Platz.")]
    [SerializeField] private GuideType diaryUnlockGuideType;

    [Tooltip("Standard-Wegpunkte, die der (Moving) Guide zum Spieler an der Säule abläuft – wie bei den " +
             "Tutorial-Triggern. Bei StaticNPC ignoriert. Greift, wenn unten kein alternativer Satz passt.")]
    [SerializeField] private List<Transform> diaryUnlockGuideWaypoints = new List<Transform>();

    [Tooltip("Alternative Wegpunkt-Sätze für den Fall, dass das Problem erst später im Spiel eingegeben wird " +
             "und der Guide deshalb aus einem anderen Raum losläuft. Von oben nach unten geprüft, der ERSTE " +
             "passende Satz gewinnt – den am weitesten fortgeschrittenen Zustand also nach oben. Passt keiner, " +
             "gelten die Standard-Wegpunkte darüber.")]
    [SerializeField] private List<ConditionalGuideWaypoints> alternativeGuideWaypoints = new List<ConditionalGuideWaypoints>();

    /// <summary>
    /// One entry of alternativeGuideWaypoints; ResolveDiaryUnlockWaypoints skips it when its
    /// waypoints are null or empty and accepts it when requiresTutorialFinished is blank or
    /// finished.
    /// </summary>
    [Serializable]
    public class ConditionalGuideWaypoints
    {
        [Tooltip("Nur zur Orientierung im Inspector, z.B. \"Spieler ist schon im Principle-3-Raum\".")]
        public string label;

        [Tooltip("Tutorial-Key, der abgeschlossen sein muss, damit dieser Satz gilt (geprüft über " +
                 "TutorialManager.IsTutorialFinished, z.B. 'Principle3Tutorial'). Leer = Satz gilt immer, " +
                 "taugt also nur als letzter Eintrag der Liste.")]
        public string requiresTutorialFinished;

        [Tooltip("Wegpunkte, die der Guide in diesem Fall abläuft. Leere Liste = Eintrag wird übersprungen.")]
        public List<Transform> waypoints = new List<Transform>();
    }

    /// <summary>
    /// Localized texts, filled by the StringChanged handlers set up in Awake; until a value arrives
    /// they are empty, and RefreshPromptText assigns them as they are.
    /// </summary>
    private string promptProblemText = string.Empty;
    private string promptQuestionText = string.Empty;
    private string promptDoneText = string.Empty;
    private string headingProblemText = string.Empty;
    private string headingQuestionText = string.Empty;
    private string headingDoneText = string.Empty;

    /// <summary>
    /// Each LocalizedString with the handler added to it, kept so OnDestroy can remove exactly that
    /// delegate.
    /// </summary>
    private readonly List<(LocalizedString localized, LocalizedString.ChangeHandler handler)> textBindings = new();

    // Session ist die Quelle der Wahrheit.
    private FullToolInstanceDto Current => ToolSessionData.Instance;

    /// <summary>
    /// Guards LowerGlassWall so the wall is triggered at most once per component lifetime, whether
    /// from Start or from the first submit.
    /// </summary>
    private bool glassWallLoweredThisSession = false;

    private void Awake()
    {
        // Subscribing to StringChanged makes the Localization package load the entry from the "UI"
        // table; each arriving value is stored and then RefreshPromptText runs.
        BindPromptText("diary_column_prompt_problem", value => promptProblemText = value);
        BindPromptText("diary_column_prompt_question", value => promptQuestionText = value);
        BindPromptText("diary_column_prompt_done", value => promptDoneText = value);
        BindPromptText("diary_column_heading_problem", value => headingProblemText = value);
        BindPromptText("diary_column_heading_question", value => headingQuestionText = value);
        BindPromptText("diary_column_heading_done", value => headingDoneText = value);
    }

    private void OnEnable()
    {
        // Tutorial events are handled only while the component is enabled; the refresh here brings
        // the texts up to date for anything that finished in the meantime.
        TutorialManager.TutorialFinished += OnTutorialFinished;
        RefreshPromptText();
    }

    private void OnDisable()
    {
        TutorialManager.TutorialFinished -= OnTutorialFinished;
    }

    private void OnDestroy()
    {
        // Removes the handlers added in BindPromptText so the LocalizedString objects stop calling
        // into a destroyed component.
        foreach (var (localized, handler) in textBindings)
        {
            localized.StringChanged -= handler;
        }
        textBindings.Clear();
    }

    private void BindPromptText(string key, Action<string> apply)
    {
        var localized = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            apply(value);
            RefreshPromptText();
        };
        localized.StringChanged += handler;
        textBindings.Add((localized, handler));
    }

    private void OnTutorialFinished(string finishedKey)
    {
        // Finishing the toggle tutorial turns an open problem page into question mode, so prompt
        // and heading must be redrawn.
        if (finishedKey == tutorialToggleKey)
        {
            RefreshPromptText();
        }

        // Buch-Aufnahme (= Abschluss von Principle1Tutorial3) loest den verzoegerten First-Problem-Trigger aus.
        if (!string.IsNullOrEmpty(firstProblemTriggerAfterTutorialKey)
            && finishedKey == firstProblemTriggerAfterTutorialKey
            && !string.IsNullOrEmpty(firstProblemTriggerKey)
            && HasAnyProblemEntry()
            && WorldObjectManager.Instance != null)
        {
            // Fires only if a problem already exists in the session, so finishing the
            // after-tutorial with no problem entered changes nothing.
            WorldObjectManager.Instance.TriggerObject(firstProblemTriggerKey, firstProblemTriggerState);
        }
    }

    public void OnSubmitQuestionOrProblemInput()
    {
        Debug.Log("[DiaryEntryManager] OnSubmitQuestionOrProblemInput() aufgerufen.");

        // Both are required: without a session there is nowhere to store the text, and the toggle
        // key decides question mode, so the submit stops here before any state changes.
        if (Current == null || string.IsNullOrEmpty(tutorialToggleKey))
        {
            Debug.LogWarning($"[DiaryEntryManager] Submit abgebrochen: Session vorhanden={Current != null}, " +
                             $"tutorialToggleKey='{tutorialToggleKey}'. " +
                             "Ist der 'Tutorial Toggle Key' im Inspector dieser Säule gesetzt? " +
                             "Ohne ihn passiert gar nichts (auch kein Diary-Intro).");
            return;
        }

        string text = inputField != null ? inputField.text.Trim() : "";
        // Whitespace-only input trims to empty and is ignored.
        if (string.IsNullOrEmpty(text)) return;

        // Diary and first page are created on demand, so the first submit of a new session works
        // on an empty page.
        if (Current.Diary == null)
        {
            Current.Diary = new Diary();
        }

        if (Current.Diary.Pages.Count == 0)
        {
            Current.Diary.Pages.Add(new DiaryPage());
        }

        // Only the last page is ever edited; earlier pages keep their values.
        DiaryPage page = Current.Diary.Pages[^1];

        bool isProblemFilled       = !string.IsNullOrEmpty(page.Problem);
        bool isQuestionFilled      = !string.IsNullOrEmpty(page.Question);
        bool bothFilled            = isProblemFilled && isQuestionFilled;
        // A page with both fields before Principle8 stays editable: a further submit overwrites
        // its question.
        bool isCompletedDiaryEntry = bothFilled && !Current.Principle8Finished;

        // Example: problem "A", no question, toggle tutorial not finished gives problem mode and
        // the problem is replaced; once the tutorial is finished IsQuestionModeFor is true and the
        // same submit becomes the question.
        bool isProblemEntryMode  = isProblemFilled && !isQuestionFilled && !IsQuestionModeFor(page);
        bool isQuestionEntryMode = IsQuestionModeFor(page) || isCompletedDiaryEntry;

        // After Principle8 a full page is closed, and a further submit opens a new page.
        bool isExtraQuestionAllowed = bothFilled && Current.Principle8Finished;

        // Either flag keeps the input field text after the submit; every branch that reaches the
        // end sets one of them.
        bool keepInput = false;
        bool considerComplete = false;

        if (isQuestionEntryMode)
        {
            page.Question = text; page.QuestionEnteredAt = DateTime.Now;
            keepInput = true;
        }
        else if (isProblemEntryMode)
        {
            page.Problem = text; page.ProblemEnteredAt = DateTime.Now;
            considerComplete = true;
        }
        else
        {
            // Neue Seite nur nach Principle8, sonst wird ein weiteres Problem ignoriert.

            bool firstEverProblem = !HasAnyProblemEntry();

            // Only a page that has a problem and a question after Principle8 gets a new page here;
            // a page without a problem is filled in place.
            if (isProblemFilled)
            {
                if (isExtraQuestionAllowed)
                {
                    Current.Diary.Pages.Add(new DiaryPage());
                    page = Current.Diary.Pages[^1];
                }
                else
                {
                    Debug.Log("<color=orange>[DiaryEntryManager]</color> Weiteres Problem ignoriert – vor Principle8 ist nur ein Problem/Frage-Paar möglich.");
                    return;
                }
            }

            // firstEverProblem was read before this write, so it describes the session as it was
            // before this submit.
            page.Problem = text; page.ProblemEnteredAt = DateTime.Now;
            considerComplete = true;

            // Erster Problem-Abgabe-Trigger — ist ein After-Tutorial-Key gesetzt, feuert er erst in
            // OnTutorialFinished. Ist gar kein After-Key konfiguriert, feuert er hier sofort.
            if (firstEverProblem
                && string.IsNullOrEmpty(firstProblemTriggerAfterTutorialKey)
                && !string.IsNullOrEmpty(firstProblemTriggerKey)
                && WorldObjectManager.Instance != null)
            {
                WorldObjectManager.Instance.TriggerObject(firstProblemTriggerKey, firstProblemTriggerState);
            }
        }

        // Points the session at the page just written, which is always the last one.
        Current.CurrentDiaryPageIndex = Current.Diary.Pages.Count - 1;

        // Problem und Frage vorhanden und Principle3Tutorial2 abgeschlossen → principle3trigger3 ausloesen.
        if (!string.IsNullOrEmpty(page.Problem) && !string.IsNullOrEmpty(page.Question)
            && TutorialManager.Instance != null && TutorialManager.Instance.IsTutorialFinished("Principle3Tutorial2")
            && WorldObjectManager.Instance != null)
        {
            // Runs on any submit once the open page has both fields and Principle3Tutorial2 is
            // finished, so it can fire again on later submits.
            WorldObjectManager.Instance.TriggerObject("principle3trigger3", true);
        }

        // DiaryManager kann fehlen – gespeichert wird trotzdem.
        if (DiaryManager.Instance != null)
        {
            DiaryManager.Instance.InitializeDiary(Current.Diary);
        }
        // The upsert is not awaited here, so the method carries on before the backend answers.
        ApiService.Instance.UpsertDiaryAsync(Current.Diary);

        if (inputField != null && !keepInput && !considerComplete) inputField.text = "";

        // Called on every submit; TryRunDiaryUnlockIntro returns early unless this is the unlock
        // column and the diary is still locked.
        TryRunDiaryUnlockIntro();
        RefreshPromptText();
    }

    private void Start()
    {
        // Spielstand mit bereits abgegebenem Problem → Glaswand gleich unten, sofern noch nicht freigeschaltet.
        if (!string.IsNullOrEmpty(diaryUnlockGlassWallKey) && !IsDiaryUnlocked() && HasAnyProblemEntry())
        {
            // On a loaded game the wall is lowered without starting the unlock tutorial again.
            LowerGlassWall();
        }
    }

    // Beim ersten Problem: Glaswand runterfahren + Diary-Tutorial starten (nur an der Freischalt-Säule).
    private void TryRunDiaryUnlockIntro()
    {
        if (string.IsNullOrEmpty(diaryUnlockGlassWallKey))
        {
            Debug.Log("[DiaryEntryManager] Diary-Intro übersprungen: 'Diary Unlock Glass Wall Key' ist LEER. " +
                      "An der Principle-1-Säule muss dieser Key gesetzt sein – er kennzeichnet die Freischalt-Säule.");
            return;
        }

        if (IsDiaryUnlocked())
        {
            Debug.Log("[DiaryEntryManager] Diary-Intro übersprungen: Tagebuch ist bereits freigeschaltet " +
                      "(DiaryUnlocked=true – vermutlich aus einem früheren Testlauf im Backend persistiert).");
            return;
        }

        // The wall goes down even when the tutorial below is skipped for a missing key, a missing
        // manager or an already finished tutorial.
        LowerGlassWall();

        if (string.IsNullOrEmpty(diaryUnlockTutorialKey))
        {
            Debug.Log("[DiaryEntryManager] Kein Diary-Tutorial gestartet: 'Diary Unlock Tutorial Key' ist leer.");
            return;
        }

        if (TutorialManager.Instance == null)
        {
            Debug.LogWarning("[DiaryEntryManager] Kein Diary-Tutorial gestartet: kein TutorialManager in der Szene.");
            return;
        }

        if (TutorialManager.Instance.IsTutorialFinished(diaryUnlockTutorialKey))
        {
            Debug.Log($"[DiaryEntryManager] Kein Diary-Tutorial gestartet: '{diaryUnlockTutorialKey}' ist " +
                      "bereits abgeschlossen (vermutlich aus einem früheren Testlauf persistiert).");
            return;
        }

        // Started as a coroutine so it waits for any running tutorial rather than competing with
        // it.
        StartCoroutine(StartDiaryTutorialWhenIdle(diaryUnlockTutorialKey));
    }

    // Wartet, bis kein Tutorial mehr laeuft, und schickt dann den Guide mit dem Tutorial-Key los.
    // Ohne GuideManager in der Szene startet das Tutorial direkt.
    private IEnumerator StartDiaryTutorialWhenIdle(string key)
    {
        // Polls once per frame; if the GameObject is deactivated or destroyed meanwhile, Unity
        // stops the coroutine and no tutorial starts.
        while (TutorialManager.IsTutorialActive)
        {
            yield return null;
        }

        // Inzwischen bereits abgeschlossen → nichts mehr starten.
        if (TutorialManager.Instance != null && TutorialManager.Instance.IsTutorialFinished(key))
        {
            // Checked again after waiting, since the tutorial may have been run by another path
            // during the wait.
            yield break;
        }

        if (GuideManager.Instance != null)
        {
            List<Transform> waypoints = ResolveDiaryUnlockWaypoints();
            Debug.Log($"[DiaryEntryManager] Starte Diary-Tutorial '{key}' über den Guide ({diaryUnlockGuideType}).");
            GuideManager.Instance.StartGuide(diaryUnlockGuideType, waypoints, key);
        }
        else if (TutorialManager.Instance != null)
        {
            Debug.LogWarning("[DiaryEntryManager] Kein GuideManager gefunden – starte das Tutorial ohne Guide-Bewegung.");
            TutorialManager.Instance.TryStartTutorial(key);
        }
    }

    // Wahl des Wegpunkt-Satzes: die Sätze von oben nach unten durchgehen und den ersten nehmen, dessen
    // Bedingung erfuellt ist. Passt keiner, gelten die Standard-Wegpunkte.
    private List<Transform> ResolveDiaryUnlockWaypoints()
    {
        // A null list falls back to the default set.
        if (alternativeGuideWaypoints == null)
        {
            return diaryUnlockGuideWaypoints;
        }

        foreach (ConditionalGuideWaypoints candidate in alternativeGuideWaypoints)
        {
            if (candidate == null || candidate.waypoints == null || candidate.waypoints.Count == 0)
            {
                continue;
            }

            // Example: a set "P3 room" requiring Principle3Tutorial, followed by a blank set; if
            // Principle3Tutorial is finished the first wins, otherwise the blank one is taken;
            // without a TutorialManager only blank sets can match.
            bool conditionMet = string.IsNullOrWhiteSpace(candidate.requiresTutorialFinished)
                || (TutorialManager.Instance != null
                    && TutorialManager.Instance.IsTutorialFinished(candidate.requiresTutorialFinished));

            if (conditionMet)
            {
                string name = string.IsNullOrEmpty(candidate.label) ? candidate.requiresTutorialFinished : candidate.label;
                Debug.Log($"<color=cyan>[DiaryEntryManager]</color> Guide nutzt den alternativen Wegpunkt-Satz '{name}' ({candidate.waypoints.Count} Wegpunkte) statt der Standard-Wegpunkte.");
                return candidate.waypoints;
            }
        }

        return diaryUnlockGuideWaypoints;
    }

    private void LowerGlassWall()
    {
        // With no WorldObjectManager it returns without setting the flag, so a later call can
        // still lower the wall.
        if (glassWallLoweredThisSession) return;
        if (WorldObjectManager.Instance == null) return;

        WorldObjectManager.Instance.TriggerObject(diaryUnlockGlassWallKey, false);
        glassWallLoweredThisSession = true;
    }

    private bool IsDiaryUnlocked()
    {
        // DiaryManager is preferred when present; otherwise the session's DiaryUnlocked flag is
        // read, and no session counts as locked.
        if (DiaryManager.Instance != null) return DiaryManager.Instance.IsDiaryUnlocked;
        return Current != null && Current.DiaryUnlocked;
    }

    private bool IsQuestionModeFor(DiaryPage page)
    {
        bool canShow = TutorialManager.Instance != null
            && TutorialManager.Instance.IsTutorialFinished(tutorialToggleKey);

        bool problemFilled  = !string.IsNullOrEmpty(page.Problem);
        bool questionFilled = !string.IsNullOrEmpty(page.Question);

        // True only for a page with a problem, no question and a finished toggle tutorial.
        return problemFilled && !questionFilled && canShow;
    }

    public void RefreshPromptText()
    {
        // A column without any of the three UI parts returns here, so the lookups below are
        // skipped there.
        bool wantsDiaryText = promptText != null || headingText != null || inputField != null;
        if (!wantsDiaryText) return;

        DiaryPage page = GetOpenPageOrNull();
        bool isQuestionMode = page != null && IsQuestionModeFor(page);
        // isDone, isQuestionMode and isProblemMode exclude each other; with no page all are false
        // and the problem texts are shown.
        bool isDone = page != null && !string.IsNullOrEmpty(page.Problem) && !string.IsNullOrEmpty(page.Question);

        bool isProblemMode   = page != null && !string.IsNullOrEmpty(page.Problem)
                                     && string.IsNullOrEmpty(page.Question) && !isQuestionMode;

        // Abgeschlossene Seite vor Principle8: Frage zum Bearbeiten zeigen;
        // offenes Problem ausserhalb des Frage-Modus: Problem zeigen.
        if (inputField != null)
        {
            // After Principle8 a full page is not written back, so the field keeps its current
            // text.
            if (isDone && !Current.Principle8Finished)
            {
                inputField.text = page.Question;
            }
            else if (isProblemMode)
            {
                inputField.text = page.Problem;
            }
        }

        // Prompt-Text passend zum Eingabemodus, aus der Localization-Tabelle "UI".
        if (promptText != null) promptText.text = isDone ? promptDoneText : (isQuestionMode ? promptQuestionText : promptProblemText);

        // Ueberschrift "Problem" / "Frage" / "Completed" passend zum Eingabemodus (gleiche Bedingungen wie Prompt-Text).
        if (headingText != null) headingText.text = isDone ? headingDoneText : (isQuestionMode ? headingQuestionText : headingProblemText);
    }

    // Quelle der Wahrheit fuer den "erstes Problem"-Trigger: gibt es in der Session schon irgendein Problem?
    public static bool HasAnyProblemEntry()
    {
        // Static so DiaryBookPickup can call it; it reads the session directly and scans every
        // page, so a problem on any page counts.
        var session = ToolSessionData.Instance;
        if (session?.Diary?.Pages == null) return false;
        foreach (var p in session.Diary.Pages)
        {
            if (!string.IsNullOrEmpty(p.Problem)) return true;
        }
        return false;
    }

    // Liefert null, wenn noch nie ein Tagebuch angelegt wurde – kein Nebeneffekt, kein Anlegen.
    private DiaryPage GetOpenPageOrNull()
    {
        // The last page is the open one, the same page OnSubmitQuestionOrProblemInput writes to.
        if (Current?.Diary == null || Current.Diary.Pages.Count == 0) return null;
        return Current.Diary.Pages[Current.Diary.Pages.Count - 1];
    }
}

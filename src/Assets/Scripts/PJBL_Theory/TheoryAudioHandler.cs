/*
 * Plays a language-specific audio clip for a theory key and watches how far the main camera is
 * from this object while the clip runs. A coroutine compares that distance every 0.2 s with two
 * sphere radii. Beyond the warn radius it shows a tutorial warning through TutorialManager and
 * hides it again when the player returns. Beyond the stop radius it stops the audio and ends
 * without giving credit. If playback ends any other way, MarkAsFinished sets the matching flag on
 * ToolSessionData, raises OnTheoryFinished for the numbered keys and pushes the data to
 * ApiService. Start must run first, because it caches the camera transform the monitor uses.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Localization.Settings;

public class TheoryAudioHandler : MonoBehaviour
{
    // Event, falls andere Skripte wissen sollen, wann die Trigger angesprochen werden sollen
    public static event System.Action OnTheoryFinished;

    /// <summary>
    /// Only the radius values of these colliders are read, as distance thresholds measured from
    /// this object's position; the collider centre and scale play no part.
    /// </summary>
    [Header("Bereiche (Collider)")]
    public SphereCollider warnCollider;
    public SphereCollider stopCollider;

    [Header("References")]
    public string theoryKey;
    public AudioSource audioSource; 

    [Header("Tutorial Key")]
    public string warnTutorialKey = "TheoryWarning";

    private Transform playerTransform;
    private bool isChecking = false;
    private bool isWarningActive = false;
    /// <summary>
    /// Set only by the stop path, so the monitor can tell a forced stop from a clip that ended.
    /// </summary>
    private bool wasStoppedManually = false;

    private TutorialManager tutorialManager;

    void Start()
    {
        // Requires a camera tagged MainCamera when Start runs; the distance checks rely on this
        // transform.
        playerTransform = Camera.main.transform;
        tutorialManager = FindObjectOfType<TutorialManager>();

        if (audioSource == null) audioSource = GetComponent<AudioSource>();

        if (warnCollider == null || stopCollider == null)
            Debug.LogError($"<color=red>[TheoryAudioHandler]</color> KRITISCH: Collider auf {gameObject.name} fehlen!");

        Debug.Log($"<color=cyan>[TheoryAudioHandler]</color> Initialisiert für Key: {theoryKey} auf {gameObject.name}");
    }

    /// <summary>
    /// While the source is already playing, the call does nothing, so a repeated trigger never
    /// restarts or reloads the clip.
    /// </summary>
    public void StartPresentation()
    {
        // Safety: Wenn schon was läuft, nichts tun (oder unterbrechen, hier: weiterlaufen lassen)
        if (audioSource != null && !audioSource.isPlaying)
        {
            // 1. Sprache bestimmen
            string languageCode = "de";
            if (LocalizationSettings.SelectedLocale != null)
            {
                // The first two letters of the locale code become the folder name: "de-DE" becomes
                // "de" and then "DE", giving "Audio/DE/<theoryKey>". With no locale selected, "DE"
                // is used.
                languageCode = LocalizationSettings.SelectedLocale.Identifier.Code.Substring(0, 2).ToLower();
            }
            string lang = languageCode.ToUpper();

            // 2. Dateipfad bauen (Structure: Audio/DE/TheoryName)
            // WICHTIG: Keine Dateiendung!
            string path = "Audio/" + lang + "/" + theoryKey;

            // 3. Clip aus Resources laden
            AudioClip loadedClip = Resources.Load<AudioClip>(path);

            if (loadedClip != null)
            {
                audioSource.clip = loadedClip; // Clip zuweisen
                Debug.Log($"<color=orange>[AudioHandler]</color> Clip geladen ({lang}): {path}");
                // Cleared before playing so that an earlier forced stop does not block credit for
                // this run.
                wasStoppedManually = false;
                audioSource.Play();

                // Monitoring starten
                if (!isChecking) StartCoroutine(MonitorPresentation());
            }
            else
            {
                Debug.LogError($"<color=red>[AudioHandler]</color> Audio nicht gefunden: {path}");
            }
        }
    }

    IEnumerator MonitorPresentation()
    {
        // The first distance check happens 0.02 s after the coroutine starts.
        yield return new WaitForSeconds(0.02f);
        isChecking = true;
        Debug.Log("<color=white>[AudioHandler]</color> 🔍 Monitoring gestartet für: " + theoryKey);

        while (audioSource != null && audioSource.isPlaying)
        {
            float dist = Vector3.Distance(playerTransform.position, this.transform.position);
            Debug.Log($"<color=red>[AudioHandler]</color>  Spieler entfernt ({dist:F2}m.");
            // 1. Check STOP Zone
            if (stopCollider != null && dist > stopCollider.radius)
            {
                Debug.Log($"<color=red>[AudioHandler]</color> 🛑 STOP: Spieler zu weit entfernt ({dist:F2}m > {stopCollider.radius}m).");

                wasStoppedManually = true;
                StopImmediately();
                yield break;
            }

            // 2. Check WARN Zone
            if (warnCollider != null && dist > warnCollider.radius)
            {
                // The flag makes the warning start once per excursion rather than on every 0.2 s
                // tick.
                if (!isWarningActive)
                {
                    Debug.Log($"<color=yellow>[AudioHandler]</color> ⚠️ WARNUNG: Spieler verlässt Innenbereich ({dist:F2}m).");
                    ShowWarning();
                }
            }
            else
            {
                if (isWarningActive)
                {
                    Debug.Log($"<color=green>[AudioHandler]</color> ✅ SICHER: Spieler wieder im Innenbereich.");
                    HideWarning();
                }
            }

            yield return new WaitForSeconds(0.2f);
        }

        // Loop beendet -> Audio fertig (nicht durch Stop)
        if (!wasStoppedManually)
        {
            Debug.Log($"<color=green>[AudioHandler]</color> 🏁 Audio {theoryKey} natürlich beendet.");
            if (isWarningActive) HideWarning();
            // Not awaited, so the monitor ends right away while the backend update continues on
            // its own.
            MarkAsFinished();
        }
        isChecking = false;
        Debug.Log("<color=white>[AudioHandler]</color> 🔍 Monitoring beendet für: " + theoryKey);
    }

    // --- UI LOGIK ---
    void ShowWarning()
    {
        isWarningActive = true;
        if (tutorialManager != null)
        {
            // The key comes from the inspector field, so each handler can use its own warning
            // tutorial.
            tutorialManager.TryStartTutorial(warnTutorialKey, 1f);
        }
        else
        {
            Debug.LogError("[AudioHandler] TutorialManager nicht gefunden!");
        }
    }

    void HideWarning()
    {
        isWarningActive = false;
        if (tutorialManager != null)
        {
            // Ends whichever tutorial TutorialManager currently runs, not only this warning.
            tutorialManager.FinishCurrentTutorial();
        }
    }

    /// <summary>
    /// Stoppt das Audio sofort, versteckt die Warning und beendet das Monitoring.
    /// </summary>
    void StopImmediately()
    {
        // Does not set wasStoppedManually itself; the monitor sets it before calling, so a stop
        // from here never counts as finished.
        if (audioSource != null)
        {
            // Audio-Stopp
            audioSource.Stop();
        }

        // Nur Warning ausblenden 
        if (isWarningActive)
        {
            HideWarning();
        }

        // Monitoring beenden 
        isChecking = false;
    }

    async Task MarkAsFinished()
    {
        var data = ToolSessionData.Instance;

        if (data != null)
        {
            Debug.Log($"<color=blue>[AudioHandler]</color> Speichere Fortschritt für {theoryKey}...");
            
            // Stays true for every known key; only the default case turns the backend call off.
            bool confirmUpdate = true; // Standard, da alle anderen Cases immer updaten        
            
            // Lokal speichern
            switch (theoryKey)
            {
                // Keys "1" to "8" set their principle flag and raise OnTheoryFinished.
                // "PJBLOverview" sets its flag without the event. Any other key changes nothing
                // and sends nothing.
                case "1":
                    data.Principle1TheoryFinished = true;
                    OnTheoryFinished?.Invoke();
                  
                    break;
                case "2":
                    data.Principle2TheoryFinished = true;
                    OnTheoryFinished?.Invoke();
                    break;
                case "3":
                    data.Principle3TheoryFinished = true;
                    OnTheoryFinished?.Invoke();
                    break;
                case "4":
                    data.Principle4TheoryFinished = true;
                    OnTheoryFinished?.Invoke();
                    break;
                case "5":
                    data.Principle5TheoryFinished = true;
                    OnTheoryFinished?.Invoke();
                    break;
                case "6":
                    data.Principle6TheoryFinished = true;
                    OnTheoryFinished?.Invoke();
                    break;
                case "7":
                    data.Principle7TheoryFinished = true;
                    OnTheoryFinished?.Invoke();
                    break;
                case "8":
                    data.Principle8TheoryFinished = true;
                    OnTheoryFinished?.Invoke();
                    break;

                case "PJBLOverview":
                    data.PJBLOverviewTutorialFinished = true;
                    break;
                
                default:
                    Debug.LogWarning($"[AudioHandler] Unbekannter TheoryKey: {theoryKey}");
                    confirmUpdate = false;
                    break;
            }
            
            // The local flag is already set, so if the backend call fails it is only logged and
            // the in-memory progress keeps the change.
            if (confirmUpdate && ApiService.Instance != null)
            {
                try
                {
                    // Sends the whole session object, not just the flag that changed.
                    await ApiService.Instance.UpdateToolInstanceAsync(data);
                    
                    Debug.Log($"<color=green>⭐⭐ Backend-Update erfolgreich für {theoryKey}.</color>");
                    
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[AudioHandler] Backend-Update FEHLGESCHLAGEN: {ex.Message}");
                }
            }
            
        }
        else
        {
            Debug.LogError("[AudioHandler] ToolSessionData.Instance ist NULL! Fortschritt wird nicht gespeichert.");
        }
    }
}

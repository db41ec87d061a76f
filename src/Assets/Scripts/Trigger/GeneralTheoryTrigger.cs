/*
 * Starts a theory presentation whenever the player enters, unless session data marks this theory
 * key as finished. There is no one-shot flag, so each entry restarts the presentation while the
 * key is unfinished. It uses the assigned TheoryAudioHandler, or falls back to one found on the
 * parents.
 */
using UnityEngine;



public class GeneralTheoryTrigger : MonoBehaviour
{
    [SerializeField] private TheoryAudioHandler audioHandler; // Ziehe hier das Skript des Kinder-Objekts rein
    [Header("Eigener Status")]
    [SerializeField] private string myTheoryKey; // z.B. "PJBLOverview"
   

    private void OnTriggerEnter(Collider other)
    {
        if (!other.CompareTag("Player")) return;

        // PRÜFUNG: Ist die Theorie schon gelesen?
        if (IsAlreadyFinished(myTheoryKey))
        {
            Debug.Log($"[Trigger Info] {myTheoryKey} wurde bereits abgeschlossen. Trigger deaktiviert.");
            return; // Hier endet der Auslöser komplett!
        }

        ExecuteTrigger();
    }

    private bool IsAlreadyFinished(string key)
    {
        if (ToolSessionData.Instance == null) return false;
        return GetStatusFromSession(key);
    }

    /// <summary>
    /// Performs exactly the same session lookup as IsAlreadyFinished.
    /// </summary>
    private bool IsConditionMet(string key)
    {
        if (ToolSessionData.Instance == null) return false;
        return GetStatusFromSession(key);
    }

    /// <summary>
    /// Only "PJBLOverview" maps to a session flag. Any other key, including an empty one, counts as
    /// not finished.
    /// </summary>
    private bool GetStatusFromSession(string key)
    {
        switch (key)
        {
            case "PJBLOverview": return ToolSessionData.Instance.PJBLOverviewTutorialFinished;
           
            default: return false;
        }
       
    }
    private void ExecuteTrigger()
    {
        
        if (audioHandler != null)
        {
            Debug.Log($"[Trigger SUCCESS] Starte: {audioHandler.theoryKey}");
            audioHandler.StartPresentation();
            return;
        }

        // Stores the found handler in the field, so later entries take the first branch directly.
        audioHandler = GetComponentInParent<TheoryAudioHandler>();

        if (audioHandler != null)
        {
            audioHandler.StartPresentation();
            return;
        }

        Debug.LogError("[Trigger ERROR] Kein TheoryAudioHandler gefunden!");
    }
}

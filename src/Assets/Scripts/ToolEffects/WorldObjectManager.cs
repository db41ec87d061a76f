using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Verwaltet den Anwesenheits- und Interaktionsstatus von Objekten in der Welt.
/// Ermöglicht sowohl Skript-Aufrufe (Trigger) als auch automatische Initialisierung 
/// basierend auf dem Tutorial-Fortschritt beim Szenenstart.
/// </summary>
public class WorldObjectManager : MonoBehaviour
{
    /// <summary>
    /// Singleton: the first instance to run Awake keeps the slot, and any later one destroys its
    /// whole GameObject, including other components on it.
    /// </summary>
    public static WorldObjectManager Instance;

    [Header("Welt-Objekte Konfiguration")]
    public List<WorldObjectEntry> entries = new List<WorldObjectEntry>();

    [System.Serializable]
    public class WorldObjectEntry
    {
        public string entryKey;
        public GameObject targetObject;
        public Animator optionalAnimator;

        [Header("Standardzustand")]
        [Tooltip("Ist das Objekt aktiv, wenn noch gar kein Tutorial abgeschlossen wurde?")]
        public bool defaultState;

        [Header("Dynamische Bedingungen")]
        [Tooltip("Tutorial abgeschlossen -> Objekt AN")]
        public List<string> activeIfAnyCompleted;

        [Tooltip("Tutorial abgeschlossen -> Objekt AUS (Veto-Recht!)")]
        public List<string> inactiveIfAnyCompleted;

        [Header("Status (Info)")]
        public bool isOpenOrActive;
    }

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Without an active session nothing is applied here, and the objects keep their scene state
    /// until InitializeWorldState is called.
    /// </summary>
    private void Start()
    {
        // Wird erst ausgeführt, wenn ein gültiger Tool-Session-Slot aktiv ist!
        if (ToolSessionData.HasActiveSession)
        {
            InitializeWorldState();
        }
    }

    /// <summary>
    /// Prüft, ob ein Nutzer-Input mit diesem Objekt ausgelöst werden darf.
    /// Erlaubt ist der Input nur, wenn ein Tutorial-Freischalt-Key erfüllt ist
    /// und der Objekt-Veto-Key noch nicht erfüllt ist.
    /// Tutorial Keys: z.B. RenrirenTutorial2Finished
    /// </summary>
    public bool CanInteractWithObject(string key)
    {
        // Both sides are trimmed, so keys that differ only in leading or trailing whitespace still
        // match.
        key = key?.Trim();

        // Objekt-Eintrag im Manager suchen
        WorldObjectEntry entry = entries.Find(e => e.entryKey?.Trim() == key);
        // An unknown key never allows interaction.
        if (entry == null) return false;

        // Ist keines der Freischalt-Tutorials abgeschlossen, ist kein Input erlaubt
        if (entry.activeIfAnyCompleted != null && entry.activeIfAnyCompleted.Count > 0)
        {
            // A null or empty unlock list means there is no unlock requirement. A missing
            // TutorialManager counts as "not finished", so the object stays locked.
            bool isUnlocked = entry.activeIfAnyCompleted.Any(
                tKey => TutorialManager.Instance != null && TutorialManager.Instance.IsTutorialFinished(tKey));

            if (!isUnlocked) return false;
        }

        // Ist ein Veto-Tutorial abgeschlossen, ist kein Input erlaubt
        if (entry.inactiveIfAnyCompleted != null && entry.inactiveIfAnyCompleted.Count > 0)
        {
            // The veto is checked after the unlock, so an object that is both unlocked and vetoed
            // is still blocked.
            bool isVetoed = entry.inactiveIfAnyCompleted.Any(
                tKey => TutorialManager.Instance != null && TutorialManager.Instance.IsTutorialFinished(tKey));

            if (isVetoed) return false;
        }

        return true;
    }

    /// <summary>
    /// Prüft alle Einträge und setzt ihren Wert basierend auf dem Fortschritt.
    /// </summary>
    public void InitializeWorldState()
    {
        if (ToolSessionData.Instance == null)
        {
            Debug.LogError("<color=red>[WorldObjectManager]</color> ToolSessionData.Instance ist NULL!");
            return;
        }

        Debug.Log($"<color=blue>[WorldObjectManager]</color> Initialisiere Weltzustand für {entries.Count} Einträge...");

        // The order per entry is veto, then unlock, then defaultState. The first matching rule
        // wins.
        foreach (var entry in entries)
        {
            // Nullpointer-Absicherung: Leere Einträge direkt überspringen
            if (entry.targetObject == null && entry.optionalAnimator == null) continue;

            // Entries with neither targetObject nor optionalAnimator were skipped above and keep
            // their previous isOpenOrActive.
            bool currentState;

            // Wir identifizieren den ersten greifenden Key für bessere Debug-Logs
            string vetoKey = entry.inactiveIfAnyCompleted.FirstOrDefault(key => TutorialManager.Instance.IsTutorialFinished(key));

            // A finished veto tutorial switches the object off even when an unlock tutorial is
            // also finished.
            if (!string.IsNullOrEmpty(vetoKey))
            {
                currentState = false;
                Debug.Log($"<color=red>[WorldObjectManager]</color> ⛔ '{entry.entryKey}' AUS (Veto durch Tutorial: {vetoKey})");
            }
            else
            {
                string unlockKey = entry.activeIfAnyCompleted.FirstOrDefault(key => TutorialManager.Instance.IsTutorialFinished(key));

                if (!string.IsNullOrEmpty(unlockKey))
                {
                    currentState = true;
                    Debug.Log($"<color=green>[WorldObjectManager]</color> ✅ '{entry.entryKey}' AN (Aktiviert durch Tutorial: {unlockKey})");
                }
                else
                {
                    // defaultState applies only when none of the listed tutorials is finished.
                    currentState = entry.defaultState;
                    Debug.Log($"<color=gray>[WorldObjectManager]</color> 🌑 '{entry.entryKey}' nutzt Default-State: {currentState}");
                }
            }

            ApplyState(entry, currentState);
        }
    }

    /// <summary>
    /// Löst manuell die Logik für einen bestimmten Key aus (z.B. über Timeline-Signals).
    /// </summary>
    public void TriggerObject(string key, bool state)
    {
        // Trim schützt vor unsichtbaren Leerzeichen/Zeilenumbrüchen am Key oder im Objektnamen
        key = key?.Trim();

        WorldObjectEntry entry = entries.Find(e => e.entryKey?.Trim() == key);
        if (entry == null)
        {
            Debug.LogWarning($"<color=orange>[WorldObjectManager]</color> TriggerObject('{key}') ins Leere gelaufen: " +
                             "Es gibt keinen Eintrag mit diesem Key. Tippfehler im aufrufenden Inspector-Feld oder " +
                             "fehlender Eintrag in der Welt-Objekte-Konfiguration?");
            return;
        }

        // A manual trigger ignores the tutorial conditions and applies the given state directly.
        ApplyState(entry, state);
    }

    /// <summary>
    /// Führt die eigentliche visuelle Zustandsänderung aus (mit Animator-Unterstützung).
    /// </summary>
    private void ApplyState(WorldObjectEntry entry, bool active)
    {
        // The status flag records the requested state even when nothing visual changes below.
        entry.isOpenOrActive = active;

        // STUFE 1: Animator-Logik
        if (entry.optionalAnimator != null)
        {
            // With an animator, only the inactive state fires a trigger, and active=true changes
            // nothing visible.
            if (!active)
            {
                // Bei einer Tür triggert der Trigger-Parameter "Open" die Animationskurve
                entry.optionalAnimator.SetTrigger("Open");
            }
            // An entry with an animator never toggles targetObject, because this return skips
            // stage 2.
            return;
        }

        // STUFE 2: Klassische direkte Aktivität (Fallback)
        if (entry.targetObject != null)
        {
            if (entry.targetObject.name.ToLower().Contains("door"))
            {
                entry.targetObject.SetActive(active);
            }
            else
            {
                entry.targetObject.SetActive(active);
            }
        }
    }
}

/*
 * Lets the player take a plant only after a named tutorial step is finished. The first successful
 * pickup stores a flag in the session, fires the optional reactions and opens the end-of-demo
 * dialog.
 */
using UnityEngine;
using UnityEngine.Events;

public class PlantPickup : MonoBehaviour
{
    [Tooltip("Optional: zusätzliche Reaktionen beim ersten Aufnehmen (z.B. Sound, " +
             "Partikel, UI-Hinweis).")]
    [SerializeField] UnityEvent onFirstPickedUp;

    bool alreadyPickedUpOnce;

    // Die Pflanze darf erst mitgenommen werden, wenn RENRIRENTutorial10 abgeschlossen ist.
    public bool CanBePickedUp =>
        RENRIRENTutorialGuideManager.Instance != null &&
        RENRIRENTutorialGuideManager.Instance.IsTutorialFinished("RENRIRENTutorial10");

    /// <summary>
    /// Returns false while the plant is locked and leaves alreadyPickedUpOnce unset, so the
    /// first-pickup reactions still run after unlocking.
    /// </summary>
    public bool TryPickUp()
    {
        if (!CanBePickedUp)
        {
            Debug.Log("<color=orange>[PlantPickup]</color> Noch nicht freigeschaltet – " +
                      "RENRIRENTutorial10 (alle Wertflüsse der Innovationsanalyse samt " +
                      "Zusatzfragen beantwortet) muss zuerst abgeschlossen sein.");
            return false;
        }

        if (!alreadyPickedUpOnce)
        {
            alreadyPickedUpOnce = true;
            // Not awaited, so the event and the dialog run before the save completes.
            MarkPickedUp();
            onFirstPickedUp?.Invoke();
            DemoEndPrompt.Show();
        }

        // Mehrfaches Aufnehmen bleibt möglich – nur das erste löst die Reaktionen aus.
        return true;
    }

    // Speichert die Aufnahme dauerhaft auf der laufenden Tool-Instanz.
    async void MarkPickedUp()
    {
        var session = ToolSessionData.Instance;
        if (session == null)
        {
            Debug.LogError("[PlantPickup] Keine aktive Session – Pflanze kann nicht dauerhaft " +
                           "gespeichert werden.");
            return;
        }

        // Checked separately from alreadyPickedUpOnce, so the save runs only when the session flag
        // actually changes.
        if (session.PlantPickedUp) return;

        session.PlantPickedUp = true;
        Debug.Log("<color=green>[PlantPickup]</color> Pflanze aufgenommen.");

        if (ApiService.Instance != null)
            await ApiService.Instance.UpdateToolInstanceAsync(session);
    }
}

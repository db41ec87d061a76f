/*
 * Runs a one-time handoff from the intro tutorial to a moving guide when the player walks in.
 * Awake hides the optional sphere and canvas. On entry, if TutorialManager reports this key as
 * finished, the trigger shuts itself off. Otherwise it closes the running tutorial under
 * "Introduction2" and asks GuideManager to start a MovingGuide along the waypoints. Only when that
 * start succeeds are the sphere and canvas shown and the trigger retired.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Startet den Moving Guide für ein Tutorial und aktiviert optional zusätzliche Objekte.
/// </summary>
public class ExtendedTutorialTrigger : MonoBehaviour
{
    [Header("Tutorial Settings")]
    [SerializeField] private string tutorialKey;

    [Header("Wegpunkte für den Guide")]
    [Tooltip("Die Liste der Wegpunkte, die das dynamisch gewählte Tier ablaufen soll.")]
    [SerializeField] private List<Transform> waypoints;

    [Header("Zusätzliche Objekte zum Aktivieren (Optional)")]
    [SerializeField] private GameObject sphereToActivate;
    [SerializeField] private GameObject canvasToActivate;

    /// <summary>
    /// Unity still sends trigger messages to disabled MonoBehaviours, so this flag, not enabled =
    /// false, is what blocks repeat runs.
    /// </summary>
    private bool wasTriggered = false;

    private void Awake()
    {
        if (sphereToActivate) sphereToActivate.SetActive(false);
        if (canvasToActivate) canvasToActivate.SetActive(false);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (wasTriggered || !other.CompareTag("Player")) return;

        if (TutorialManager.Instance != null)
        {
            // Bereits abgeschlossen: Trigger dauerhaft abschalten
            if (TutorialManager.Instance.IsTutorialFinished(tutorialKey))
            {
                wasTriggered = true;
                enabled = false;
                return;
            }

            // This runs before the guide start is attempted, so if the start fails and the player
            // re-enters, it runs again.
            TutorialManager.Instance.FinishCurrentTutorialExternCall(null, "Introduction2");
        }

        // On failure wasTriggered stays false, so the next player entry retries the whole
        // sequence.
        if (GuideManager.Instance == null || !GuideManager.Instance.StartGuide(GuideType.MovingGuide, waypoints, tutorialKey))
        {
            Debug.LogError($"<color=red>❌ [ExtendedTutorialTrigger]</color> Konnte Guide für {tutorialKey} nicht starten.");
            return;
        }

        if (sphereToActivate) sphereToActivate.SetActive(true);
        if (canvasToActivate) canvasToActivate.SetActive(true);

        wasTriggered = true;
        enabled = false;
    }
}

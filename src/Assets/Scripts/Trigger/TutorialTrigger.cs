/*
 * Arms a tutorial guide trigger only after the scene has finished loading. Start switches the
 * collider off and runs a coroutine. The coroutine waits for ToolInstanceManager.IsReady (at most
 * 15 s), then activationDelay, then re-enables the collider. It then checks by hand for a player
 * already standing inside. On entry, a tutorial already finished only sets the flag, while a
 * successful StartGuide of the configured type also disables the collider.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Fixes Auslösen des Guides: Animal, Skeleton oder Plant (nicht abhängig von der Sitzung).
/// </summary>
public class TutorialTrigger : MonoBehaviour
{
    [Header("Tutorial Settings")]
    [SerializeField] private string tutorialKey;
    [SerializeField] private GuideType type;
    
    [Header("Wegpunkte (Nur für Moving Guide)")]
    [Tooltip("Die Liste der Wegpunkte, die das ausgewählte Tier ablaufen soll.")]
    [SerializeField] private List<Transform> pathWaypoints = new List<Transform>();
    
    [Header("Savegame / Load Delay")]
    [Tooltip("Zeit in Sekunden, die der Trigger nach dem Laden wartet, bis er aktiv wird.")]
    [SerializeField] private float activationDelay = 0.5f;

    private bool wasTriggered = false;
    private Collider triggerCollider;

    private void Awake()
    {
        triggerCollider = GetComponent<Collider>();
    }

    private void Start()
    {
        if (triggerCollider != null)
        {
            StartCoroutine(DelayedColliderActivation());
        }
        else
        {
            Debug.LogError($"<color=red>❌ [TutorialTrigger]</color> {gameObject.name} hat keinen Collider-Component!");
        }
    }

    private IEnumerator DelayedColliderActivation()
    {
        triggerCollider.enabled = false;

        // Warten, bis der ToolInstanceManager mit dem Laden fertig ist
        float timeout = 15f;
        float elapsed = 0f;
        // The timeout counts scaled frame time. After it runs out, the trigger is armed anyway.
        while (!ToolInstanceManager.IsReady && elapsed < timeout)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        if (!ToolInstanceManager.IsReady)
        {
            Debug.LogWarning($"<color=orange>⚠️ [TutorialTrigger]</color> Timeout ({timeout}s) beim Warten auf die Szenen-Initialisierung für '{tutorialKey}'. Trigger wird trotzdem scharf geschaltet.");
        }

        // Zusätzliche Sicherheits-Wartezeit (wichtig für Physik-Sync nach dem Laden)
        yield return new WaitForSeconds(activationDelay);

        triggerCollider.enabled = true;
        Debug.Log($"<color=green>⏳ [TutorialTrigger]</color> Trigger für '{tutorialKey}' wurde nach Szenen-Init + {activationDelay}s sicher scharf geschaltet.");

        // Overlap-Check
        Collider[] cols = Physics.OverlapBox(triggerCollider.bounds.center, triggerCollider.bounds.extents, Quaternion.identity); // bounds sind schon achsenparallel in Weltkoordinaten
        foreach (var col in cols)
        {
            if (col.CompareTag("Player"))
            {
                // If physics also reports the entry, wasTriggered makes the second call return
                // early.
                OnTriggerEnter(col); 
                break;
            }
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (wasTriggered || !other.CompareTag("Player")) return;

        // 1. Prüfung: Wurde dieser Guide in einer vorherigen Sitzung schon abgeschlossen?
        if (TutorialManager.Instance != null && TutorialManager.Instance.IsTutorialFinished(tutorialKey))
        {
            // The collider stays enabled here, so later entries end at the wasTriggered check.
            wasTriggered = true;
            return; 
        }

        // 2. Guide standardmäßig starten
        if (GuideManager.Instance != null && GuideManager.Instance.StartGuide(type, pathWaypoints, tutorialKey))
        {
            FinishTrigger();
        }
    }

    private void FinishTrigger()
    {
        wasTriggered = true;
        if (triggerCollider != null) triggerCollider.enabled = false;
    }
}

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems; // Wichtig für EventTrigger

/// <summary>
/// For every button with its own Animator, fires the enter or exit trigger on pointer enter and
/// exit.
/// </summary>
public class ButtonHoverAutomator : MonoBehaviour
{
    [Header("Die Trigger-Namen aus deinem Animator")]
    public string enterTriggerName = "makeBigger";
    public string exitTriggerName = "makeSmaller";

    [Header("Optional: Nur Buttons unter diesem Eltern-Objekt animieren")]
    [Tooltip("Wenn leer, werden ALLE Buttons in der Szene automatisiert.")]
    public Transform canvasTarget; 

    void Start()
    {
        Button[] buttons;

        // Wenn kein Ziel gesetzt ist, suchen wir überall in der Szene
        if (canvasTarget != null)
        {
            // includeInactive: true, falls HUD-Elemente initial deaktiviert sind
            buttons = canvasTarget.GetComponentsInChildren<Button>(true);
        }
        else
        {
            // traversiert ALLE Buttons der aktiven Szene
            buttons = Object.FindObjectsByType<Button>(FindObjectsSortMode.None);
        }

        Debug.Log($"[ButtonAutomator] Automatisiere {buttons.Length} Buttons...");

        foreach (Button btn in buttons)
        {
            // WICHTIG: Voraussetzung für diesen Trick ist, dass der Button 
            // eine Animator-Komponente auf seinem eigenen GameObject hat!
            Animator anim = btn.GetComponent<Animator>();
            
            if (anim != null)
            {
                // Holen oder hinzufügen des EventTriggers auf dem Button-GameObject
                EventTrigger trigger = btn.gameObject.GetComponent<EventTrigger>();
                if (trigger == null)
                {
                    trigger = btn.gameObject.AddComponent<EventTrigger>();
                }

                // Verhalten kapseln und zuweisen (PointerEnter)
                AddEventTrigger(trigger, EventTriggerType.PointerEnter, () => {
                    // The trigger name is read when the pointer event fires, so later field
                    // changes take effect.
                    anim.SetTrigger(enterTriggerName);
                });
                
                // Verhalten kapseln und zuweisen (PointerExit)
                AddEventTrigger(trigger, EventTriggerType.PointerExit, () => {
                    anim.SetTrigger(exitTriggerName);
                });
            }
        }
    }

    // Hilfsfunktion zum sauberen Registrieren von Events ohne das Unity-UI-Menü
    void AddEventTrigger(EventTrigger trigger, EventTriggerType type, System.Action action)
    {
        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = type;
        // The event data is dropped because the actions need no pointer details.
        entry.callback.AddListener((data) => { action(); });
        trigger.triggers.Add(entry);
    }
}

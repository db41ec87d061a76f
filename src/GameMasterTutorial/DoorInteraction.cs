using UnityEngine;

public class DoorInteraction : MonoBehaviour
{
    [Header("Einstellungen")]
    [SerializeField] private string doorID;
    [SerializeField] bool destroyAfterOpen;

    [Header("Schlüssel-Sperre (optional)")]
    [Tooltip("Tür lässt sich erst öffnen, nachdem der Schlüssel aufgenommen wurde (siehe KeyPickup / ToolSessionData.Principle3KeyPickedUp).")]
    [SerializeField] private bool requiresKeyPickedUp;

    [Header("Folgeaktion beim ersten Öffnen (optional)")]
    [Tooltip("WorldObjectManager-Key, der beim ersten erfolgreichen Öffnen zusätzlich aktiviert wird (z.B. \"principle4trigger\", damit der Guide danach weiterläuft). Leer lassen = keine Folgeaktion.")]
    [SerializeField] private string onOpenActivateWorldObjectKey;

    private bool isOpened = false;

    public bool IsOpen => isOpened;
    
    /// <summary>
    /// The key gate comes first and blocks every open, including repeats. Missing session data
    /// counts as no key.
    /// </summary>
    public void Interact()
    {
        // Schlüssel-Sperre verhindert jedes Öffnen (auch erneutes) bis der Pickup feuert.
        if (requiresKeyPickedUp && !(ToolSessionData.Instance?.Principle3KeyPickedUp ?? false))
        {
            Debug.Log("<color=orange>[DoorInteraction]</color> Diese Tür braucht den Schlüssel – noch nicht aufgenommen.");
            return;
        }
        
        if (WorldObjectManager.Instance != null)
        {

            if (WorldObjectManager.Instance != null && WorldObjectManager.Instance.CanInteractWithObject(doorID))
            {
                // Read before isOpened is set, so the follow-up key fires only on the first open.
                var wasOpen = isOpened;
                WorldObjectManager.Instance.TriggerObject(doorID, false);
                isOpened = true;


                Debug.Log("Tür wird geöffnet!");


                // Principle-4-Paarung: diese Tür ≠ der Raum hinter ihr. Steht eine andere vorab-aktive
                // P4-Tür auf derselben inneren Kachel, öffnet sie beim Betreten mit — PrincipleFourDoorEnforcer
                // sorgt dafür, dass sie gleich danach wieder zugeht (Boden unverändert — Position bleibt).
                var pairedP4Key = PairedPrinciple4DoorKey(doorID);
                // Only the two Principle-4 doors have a partner, and the partner is opened
                // together with this door.
                if (pairedP4Key != null)
                {
                    WorldObjectManager.Instance.TriggerObject(pairedP4Key, false);
                }

                // Öffnen verbraucht den Schlüssel – danach wird die Sperre zurückgesetzt, die Tür ist ohne Schlüssel wieder zu.
                if (requiresKeyPickedUp)
                {
                    // Consuming after a successful open means the next Interact is blocked again
                    // until another pickup.
                    KeyPickup.Consume();
                }

                // Erstes Öffnen kann die Story weiterlaufen lassen (Guide → Principle 4, Gegenstück zu
                // OxygenTankPickup.UseCommand für den Sauerstofftank). Nur beim ersten Mal, sonst
                // könnte ein erneutes Öffnen ein bereits aktives Folge-Objekt wieder aktivieren.
                if (!wasOpen && !string.IsNullOrEmpty(onOpenActivateWorldObjectKey))
                {
                    WorldObjectManager.Instance.TriggerObject(onOpenActivateWorldObjectKey, state: true);
                }

                if (destroyAfterOpen)
                {
                    // Removes only this component, not the door object, so later interactions stop
                    // reaching it.
                    Destroy(this);
                }
                
            }
            else
            {
                Debug.Log("Diese Tür ist noch blockiert. Schließe erst das nötige Tutorial ab!");
                return; // Verlässt die Methode sofort, ohne Schaden anzurichten
            }
        }
        else
        {
            Debug.LogWarning("[DoorInteraction] DoorManager fehlt in der Szene!");
        }
    }

    /// <summary>
    /// The pairing is symmetric and needs an exact match of the id, including spaces.
    /// </summary>
    private static string PairedPrinciple4DoorKey(string id)
    {
        if (id == "principle 1 - 4 door") return "principle 3 - 4 door";
        if (id == "principle 3 - 4 door") return "principle 1 - 4 door";
        return null;
    }
}

using UnityEngine;

/// <summary>
/// Trigger zone for one principle. Leaving it resets the canvas to preview unless the theory is
/// already finished in the session.
/// </summary>
public class PrincipleInteractionHandler : MonoBehaviour
{
    public string principleKey; // Z.B. "1", "2" ...
    
    // Status, ob der Spieler im Trigger ist
    private bool playerInside = false;

    private PrincipleManager manager;
    private TheoryAudioHandler audioHandler;

    void Start()
    {
        // PrincipleManager finden
        manager = FindObjectOfType<PrincipleManager>();
        // TheoryAudioHandler pro Prinzip finden (Hängt optional am selben GameObject)
        audioHandler = GetComponent<TheoryAudioHandler>();
    }


    private void OnTriggerEnter(Collider other)
    {
        // Prüfen ob der Spieler den Collider betritt
        if (other.CompareTag("Player"))
        {
            playerInside = true;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        // Prüfen ob der Spieler den Collider verlässt
        if (other.CompareTag("Player"))
        {
            playerInside = false;
            
            // Wenn der Spieler geht, Status zurücksetzen
            if (manager != null)
            {
                // Wenn der Spieler das Terminal noch NICHT benutzt hat runterfahren
                manager.SetPresentationMode(principleKey, false);
            }
        }
    }
}

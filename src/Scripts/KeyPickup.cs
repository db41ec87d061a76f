/*
 * Tracks the key in the scene through a static Instance, gives the player a one-time pickup
 * reaction and a saved session flag, and lets other code remove the model through Consume.
 * Instance is overwritten by each Awake and cleared only by the object that currently holds it.
 */
using UnityEngine;
using UnityEngine.Events;

public class KeyPickup : MonoBehaviour
{
    [Tooltip("Optional: zusätzliche Reaktionen beim ersten Aufnehmen (z.B. Sound, " +
             "Partikel, UI-Hinweis).")]
    [SerializeField] UnityEvent onFirstPickedUp;

    bool alreadyPickedUpOnce;

    public static KeyPickup Instance { get; private set; }

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // Entfernt das Schlüssel-Model aus der Szene.
    public static void Consume()
    {
        if (Instance != null) Destroy(Instance.gameObject);
    }

    /// <summary>
    /// Always reports success; only the first call on this component sets the session flag and
    /// fires onFirstPickedUp.
    /// </summary>
    public bool TryPickUp()
    {
        if (!alreadyPickedUpOnce)
        {
            alreadyPickedUpOnce = true;
            MarkPickedUp();
            onFirstPickedUp?.Invoke();
        }

        return true;
    }

    // Speichert die Aufnahme dauerhaft auf der laufenden Tool-Instanz.
    async void MarkPickedUp()
    {
        var session = ToolSessionData.Instance;
        if (session == null)
        {
            Debug.LogError("[KeyPickup] Keine aktive Session – Schlüssel kann nicht dauerhaft " +
                           "gespeichert werden.");
            return;
        }

        // The session flag is checked separately from alreadyPickedUpOnce, so the save runs only
        // when the flag actually changes.
        if (session.Principle3KeyPickedUp) return;

        session.Principle3KeyPickedUp = true;
        Debug.Log("<color=green>[KeyPickup]</color> Schlüssel aufgenommen.");

        if (ApiService.Instance != null)
            await ApiService.Instance.UpdateToolInstanceAsync(session);
    }
}

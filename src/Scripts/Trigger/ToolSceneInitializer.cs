using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Wird in der Tool-Szene verwendet.
/// Steuert das Aufräumen und die Initialisierung aller Instanzen und Klone.
/// </summary>
public class ToolSceneInitializer : MonoBehaviour
{
    [Header("Referenzen")]
    [SerializeField] private ToolInstanceManager toolInstanceManager;

    /// <summary>
    /// Unity does not wait for this async Start; other scripts keep running while it is paused.
    /// TutorialTriggers stay locked until IsReady.
    /// </summary>
    private async void Start()
    {
        Debug.Log("ToolSceneInitializer: Starte Initialisierung der Tool-Szene...");

        // Boden der Szene sicher finden
        var floor = GameObject.Find("Floor_01");
        
        // Runs before the floor wait, so duplicate listeners are removed right away.
        EnsureSingleAudioListener();
        // Warten, bis der Boden der Szene geladen ist
        for (int attempts = 0; floor == null && attempts < 50; attempts++)
        {
            // Polls at most 50 × 100 ms, about 5 s. Loading continues even if the floor is never
            // found.
            await Task.Delay(100);
            floor = GameObject.Find("Floor_01");
        }

        // Sicherstellen, dass der ToolInstanceManager vorhanden ist
        if (toolInstanceManager == null)
        {
            toolInstanceManager = FindObjectOfType<ToolInstanceManager>();
        }

        if (toolInstanceManager != null)
        {
            await toolInstanceManager.LoadAndSpawnToolInstanceAsync();
            Debug.Log("✅ Tool-Szene erfolgreich initialisiert (Player + Spheres)");
        }
        else
        {
            Debug.LogError("❌ ToolInstanceManager nicht gefunden in der Szene!");
        }
    }
    private void EnsureSingleAudioListener()
    {
        // Alle Listener in der Szene finden
        AudioListener[] listeners = FindObjectsOfType<AudioListener>();

        if (listeners.Length > 1)
        {
            Debug.LogWarning(
                $"<color=orange>[AudioCheck]</color> {listeners.Length} AudioListener gefunden. Bereinige Szene...");

            // Behalte genau einen Listener: den ersten als "MainCamera" getaggten, sonst den ersten gefundenen
            AudioListener keep = Array.Find(listeners, l => l.gameObject.CompareTag("MainCamera")) ?? listeners[0];
            // The listener to keep is either the first one tagged "MainCamera" or, failing that,
            // the first found.
            for (int i = 0; i < listeners.Length; i++)
            {
                if (listeners[i] != keep)
                {
                    // Destroy only takes effect at the end of the frame and removes just the
                    // component, so the name is still readable for the log below.
                    Destroy(listeners[i]);
                    Debug.Log(
                        $"<color=orange>[AudioCheck]</color> Überflüssiger Listener an '{listeners[i].gameObject.name}' entfernt.");
                }
            }
        }
    }

}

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

    private async void Start()
    {
        Debug.Log("ToolSceneInitializer: Starte Initialisierung der Tool-Szene...");

        // Boden der Szene sicher finden
        var dom = GameObject.Find("Floor_01");
        
        EnsureSingleAudioListener();
        // Warten, bis der Boden der Szene geladen ist
        for (int attempts = 0; dom == null && attempts < 50; attempts++)
        {
            await Task.Delay(100);
            dom = GameObject.Find("Floor_01");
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

            for (int i = 0; i < listeners.Length; i++)
            {
                // Behalte nur die Listener, die als "MainCamera" getaggt sind
                if (!listeners[i].gameObject.CompareTag("MainCamera"))
                {
                    Destroy(listeners[i]);
                    Debug.Log(
                        $"<color=orange>[AudioCheck]</color> Überflüssiger Listener an '{listeners[i].gameObject.name}' entfernt.");
                }
            }
        }
    }

}

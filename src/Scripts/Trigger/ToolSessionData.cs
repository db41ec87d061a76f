/*
 * Holds the current session DTO statically. A non-null replacement with a different Id logs a
 * warning but is still stored, and HasActiveSession just tests for non-null.
 */
using UnityEngine;

public static class ToolSessionData
{
    private static FullToolInstanceDto _instance; // Interne Referenz
    
    public static FullToolInstanceDto Instance
    {
        get => _instance; 
        set { 
            if (_instance != null && value != null && _instance.Id != value.Id)
            {
                Debug.LogWarning($"[Session] Achtung: Session DTO wird überschrieben! Alte ID: {_instance.Id}, Neue ID: {value.Id}");
            }
            _instance = value;
        }
    }
    public static bool HasActiveSession => _instance != null;
}

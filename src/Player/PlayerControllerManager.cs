using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

// Zentrale Stelle, die sagt, ob der Spieler gerade mit der Welt interagieren darf (E-Taste, Greifen, Werfen).
// Das wird nur aus dem vorhandenen Zustand abgeleitet, nichts davon wird hier gesetzt:
// - Pause (PauseMenuManager.IsPaused)
// - Der PlayerController ist abgeschaltet oder inaktiv: Tagebuch, Zeichentool, Pinnwand-Namenseingabe,
//   Automat (CanvasInteractor), Demo-Ende und Sessel nehmen dem Spieler so die Steuerung.
// - Die Maus ist frei (eine UI hat den Mauszeiger).
// - Der Spieler tippt gerade in ein Eingabefeld (sonst würde z.B. ein "E" im Text etwas auslösen).
public class PlayerControllerManager : MonoBehaviour
{
    public static PlayerControllerManager Instance { get; private set; }

    [Header("Referenzen")]
    [Tooltip("Die Ego-Steuerung des Spielers. Leer = wird auf diesem Objekt bzw. in der Szene gesucht.")]
    [SerializeField] private PlayerController playerController;

    public bool CanInteract
    {
        get
        {
            if (PauseMenuManager.IsPaused) return false;

            PlayerController pc = FindPlayerController();
            if (pc != null && !pc.isActiveAndEnabled) return false;

            if (Cursor.lockState != CursorLockMode.Locked) return false;

            if (IsTypingInInputField()) return false;

            return true;
        }
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Debug.LogWarning("<color=orange>[PlayerControllerManager]</color> Es gibt mehr als einen PlayerControllerManager – der neue wird benutzt.");
        }
        Instance = this;
        FindPlayerController();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private PlayerController FindPlayerController()
    {
        if (playerController == null) playerController = GetComponent<PlayerController>();
        if (playerController == null) playerController = FindFirstObjectByType<PlayerController>();
        return playerController;
    }

    // Wie DiaryManager/CanvasInteractor: ein ausgewähltes und fokussiertes TMP-Eingabefeld bekommt die Tasten.
    private static bool IsTypingInInputField()
    {
        if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject == null) return false;
        TMP_InputField input = EventSystem.current.currentSelectedGameObject.GetComponentInParent<TMP_InputField>();
        return input != null && input.isFocused;
    }
}

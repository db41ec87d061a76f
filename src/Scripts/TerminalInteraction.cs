using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Das Terminal am Schreibtisch: öffnet das RENRIREN-Werkzeug (Map + Analysen) und übergibt ihm die Steuerung.
///
/// * Betreten: <see cref="PlayerInteraction"/> ruft <see cref="EnterTerminal"/> auf, wenn der Spieler das
///   Terminal anschaut und E drückt. Bewegung/Blick, Greifen und Interaktion des Spielers werden gesperrt,
///   der Mauszeiger wird frei, die RENRIREN-Oberfläche wird eingeblendet, die RENRIREN geladen und danach
///   das RENRIREN-Tutorial angestoßen (<see cref="RENRIRENTutorialFlowController"/>).
/// * Verlassen: die Taste <see cref="leaveKey"/> (Escape) schließt die Oberfläche, gibt dem Spieler die
///   Steuerung zurück und speichert Map und Analysen (<see cref="RENRIRENManager.SaveMapAsync"/>).
/// </summary>
public class TerminalInteraction : MonoBehaviour
{
    [Header("RENRIREN-Oberfläche")]
    [Tooltip("Wurzel der RENRIREN-Oberfläche (Canvas mit MapController, RENRIRENViewController, Kollaborateurs-Liste, Tutorial-Panel). Wird beim Betreten aktiviert und beim Verlassen deaktiviert.")]
    [SerializeField] private GameObject renrirenUIRoot;

    [Header("Steuerung")]
    [Tooltip("Taste, mit der der Spieler das Terminal verlässt.")]
    [SerializeField] private KeyCode leaveKey = KeyCode.Escape;

    [Header("Spieler (optional)")]
    [Tooltip("HUD des Spielers (Fadenkreuz, E-Hinweis), das ausgeblendet wird, solange das Terminal offen ist. Leer = nichts ausblenden. Der Spieler selbst wird zur Laufzeit gesucht.")]
    [SerializeField] private GameObject playerHUD;

    /// <summary>True, solange irgendein Terminal geöffnet ist (z. B. für Pause-Menü oder Tagebuch).</summary>
    public static bool IsOpen { get; private set; }

    // Das gerade geöffnete Terminal (für IsOpen beim Zerstören)
    private static TerminalInteraction openTerminal;

    // Spieler-Komponenten, die während des Terminals gesperrt werden
    private PlayerController playerController;
    private PlayerGrabAndShoot grabScript;
    private PlayerInteraction playerInteraction;

    // Zählt die Öffnungen, damit ein verspätet fertiges Laden ein inzwischen geschlossenes Terminal nicht mehr anstößt
    private int openSession;
    private int openedFrame = -1;

    private void Start()
    {
        // Die Oberfläche ist nur bei geöffnetem Terminal zu sehen.
        if (renrirenUIRoot != null && !IsOpen && renrirenUIRoot.activeSelf)
            renrirenUIRoot.SetActive(false);
    }

    private void Update()
    {
        if (!IsOpen || openTerminal != this) return;
        if (Time.frameCount == openedFrame) return; // nicht im selben Frame öffnen und schließen
        if (PauseMenuManager.IsPaused) return;

        if (Input.GetKeyDown(leaveKey))
        {
            LeaveTerminal();
        }
    }

    /// <summary>
    /// Öffnet das RENRIREN-Werkzeug: Spieler sperren, Oberfläche einblenden, RENRIREN laden, Tutorial anstoßen.
    /// </summary>
    public async void EnterTerminal()
    {
        if (IsOpen) return;
        if (renrirenUIRoot == null)
        {
            Debug.LogWarning("[TerminalInteraction] Keine RENRIREN-Oberfläche zugewiesen – das Terminal kann nicht geöffnet werden.");
            return;
        }

        IsOpen = true;
        openTerminal = this;
        openedFrame = Time.frameCount;
        int session = ++openSession;

        // 1. Steuerung an die Oberfläche übergeben
        LockPlayer();

        // 2. Oberfläche einblenden (MapController baut die Map, RENRIRENViewController startet in der Map-Ansicht)
        renrirenUIRoot.SetActive(true);
        Debug.Log("<color=cyan>[TerminalInteraction]</color> Terminal geöffnet.");

        // 3. RENRIREN laden (inkl. Analysen) – das Tutorial prüft danach Rollen, Flows und Antworten
        RENRIRENManager manager = RENRIRENManager.Instance;
        if (manager != null)
        {
            try
            {
                await manager.EnsureRenrirenLoadedAsync();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            // Während des Ladens verlassen (oder neu geöffnet)? Dann hier nichts mehr anstoßen.
            if (!IsOpen || openTerminal != this || session != openSession) return;

            manager.RefreshQuestion();
        }
        else
        {
            Debug.LogWarning("[TerminalInteraction] Kein RENRIRENManager in der Szene – die Map kann nicht geladen werden.");
        }

        // 4. RENRIREN-Tutorial anstoßen
        RENRIRENTutorialFlowController.Ensure().OnTerminalOpened();
    }

    /// <summary>
    /// Verlässt das Terminal: Tutorial beenden, Oberfläche schließen, Steuerung zurückgeben, Map und Analysen speichern.
    /// </summary>
    public void LeaveTerminal()
    {
        if (!IsOpen || openTerminal != this) return;

        IsOpen = false;
        openTerminal = null;
        openSession++; // ein noch laufendes Laden stößt danach nichts mehr an

        // 1. Laufende Tutorial-Einblendung abbrechen (nicht als gesehen markieren) und das Tutorial zurücksetzen
        if (RENRIRENTutorialGuideManager.Instance != null)
            RENRIRENTutorialGuideManager.Instance.StopActiveTutorial();
        if (RENRIRENTutorialFlowController.Instance != null)
            RENRIRENTutorialFlowController.Instance.OnTerminalClosed();

        // 2. Oberfläche schließen (MapController schließt dabei offene Pop-ups)
        if (renrirenUIRoot != null)
            renrirenUIRoot.SetActive(false);

        // 3. Steuerung zurück an den Spieler
        UnlockPlayer();
        Debug.Log("<color=cyan>[TerminalInteraction]</color> Terminal verlassen.");

        // 4. Map und Analysen speichern (im Hintergrund, der Spieler wartet nicht)
        SaveRenrirenAsync();
    }

    private async void SaveRenrirenAsync()
    {
        RENRIRENManager manager = RENRIRENManager.Instance;
        if (manager == null) return;

        try
        {
            await manager.SaveMapAsync();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    // --- Spieler sperren / freigeben ---

    private void ResolvePlayer()
    {
        if (playerController == null)
            playerController = FindFirstObjectByType<PlayerController>();

        if (grabScript == null)
        {
            if (playerController != null)
                grabScript = playerController.GetComponentInChildren<PlayerGrabAndShoot>();
            if (grabScript == null)
                grabScript = FindFirstObjectByType<PlayerGrabAndShoot>();
        }

        if (playerInteraction == null)
        {
            // PlayerInteraction liegt an der Spieler-Kamera
            if (playerController != null && playerController.playerCamera != null)
                playerInteraction = playerController.playerCamera.GetComponent<PlayerInteraction>();
            if (playerInteraction == null && playerController != null)
                playerInteraction = playerController.GetComponentInChildren<PlayerInteraction>();
            if (playerInteraction == null)
                playerInteraction = FindFirstObjectByType<PlayerInteraction>();
        }
    }

    private void LockPlayer()
    {
        ResolvePlayer();

        // Bewegung und Blick aus
        if (playerController != null) playerController.enabled = false;
        // Greifen/Werfen aus
        if (grabScript != null) grabScript.isLocked = true;
        // Raycast-Interaktion aus (kein E, keine Klicks in die Welt)
        if (playerInteraction != null)
        {
            playerInteraction.ToggleCrosshair(false);
            playerInteraction.enabled = false;
        }
        if (playerHUD != null) playerHUD.SetActive(false);

        // Maus freigeben für die Bedienung der Oberfläche
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);
    }

    private void UnlockPlayer()
    {
        // Maus zurück in den Shooter-Modus
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);

        if (playerHUD != null) playerHUD.SetActive(true);
        if (playerController != null) playerController.enabled = true;
        if (grabScript != null) grabScript.isLocked = false;
        if (playerInteraction != null)
        {
            playerInteraction.enabled = true;
            playerInteraction.ToggleCrosshair(true);
        }
    }

    private void OnDisable()
    {
        // Wird das Terminal bei offener Oberfläche deaktiviert, bekommt der Spieler die Steuerung zurück.
        if (IsOpen && openTerminal == this) LeaveTerminal();
    }

    private void OnDestroy()
    {
        if (openTerminal == this)
        {
            openTerminal = null;
            IsOpen = false;
        }
    }
}

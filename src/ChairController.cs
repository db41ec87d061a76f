using UnityEngine;
using UnityEngine.UI; 

/// <summary>
/// Switches the player into a seated camera at the desk. While seated it hides the player object
/// and takes over look input and the audio listener. On E it opens the desktop UI when looking at
/// the screen.
/// </summary>
public class ChairController : MonoBehaviour
{
    [Header("Referenzen")]
    [SerializeField] Camera chairCamera;
    [SerializeField] GameObject playerObj;
    [SerializeField] public Transform chairBase; 
    [SerializeField] Transform deskTransform; 
    [SerializeField] PlayerGrabAndShoot grabScript; 
    [SerializeField] MonoBehaviour movementScript;
    [SerializeField] GameObject playerHUD; // Das HUD des Players
    [SerializeField] GameObject nextTrigger;
    
    [Header("Kamera Zoom")]
    [SerializeField] private Vector3 zoomedPositionOffset = new Vector3(0, 0, 0.2f);
    [SerializeField] private float zoomSpeed = 5f;
    private Vector3 originalCameraPosition;
    private Vector3 targetCameraPosition;

    [Header("Guide beim Hinsetzen")]
    [SerializeField] private GuideType guideType;
    [Tooltip("Wegpunkte für den Moving Guide (wird ignoriert bei StaticNPC).")]
    [SerializeField] private System.Collections.Generic.List<Transform> pathWaypoints = new System.Collections.Generic.List<Transform>();

    [Header("Steuerung")]
    [SerializeField] float sensitivity = 2f; 
    [SerializeField] float verticalClamp = 60f; 
    [SerializeField] float interactDistance = 3f; 

    [Header("Interaktion (Raycast)")]
    [SerializeField] GameObject desktopUI; 
    [SerializeField] GameObject interactionHintCanvas; // Weltraum-Text statt UI-Image
    [SerializeField] LayerMask interactableLayer; 

    [Header("Sicherheit")]
    [SerializeField] float sitCooldown = 0.5f; 
    [Tooltip("Abstand, in dem der Spieler beim Aufstehen VOR dem Sessel platziert wird (in Blickrichtung des Sessels).")]
    [SerializeField] float standUpDistance = 1.2f;

    public bool isOccupied = false;
    private float sitTimestamp = 0f;
    private float xRotation = 0f;
    private float yRotation = 0f;
    private string lockedByTutorialKey = null; // Wenn gesetzt, darf der Spieler nicht aufstehen

    private void LateUpdate()
    {
        if (isOccupied)
        {
            // Input is ignored for sitCooldown seconds after sitting, so an E press in that window
            // cannot stand the player straight back up.
            if (Time.time < sitTimestamp) return;
            if (PauseMenuManager.IsPaused) return;

            // --- Tutorial-Sperre prüfen ---
            if (lockedByTutorialKey != null)
            {
                // Prüfen, ob das Tutorial (z.B. "Principle2Tutorial2") von selbst beendet wurde
                if (TutorialManager.Instance != null && TutorialManager.Instance.IsTutorialFinished(lockedByTutorialKey))
                {
                    lockedByTutorialKey = null; // Sperre aufheben, Spieler kann jetzt aufstehen
                }
                else
                {
                    // Spieler ist noch an den Stuhl gebunden
                    SetInteractionHint(false); // Hinweis ausblenden, da er nicht interagieren darf
                    return; // Logik komplett blockieren
                }
                // -----------------------------------
            }
            
            // Kamera-Zoom interpolieren
            chairCamera.transform.localPosition = Vector3.Lerp(chairCamera.transform.localPosition, targetCameraPosition, Time.deltaTime * zoomSpeed);

            // Wenn das Interface offen ist, prüfen wir NICHTS am Raycast, um Verdeckung zu vermeiden
            if (desktopUI != null && desktopUI.activeSelf)
            {
                SetInteractionHint(false);
                return; 
            }

            // 1. Interaktions-Prüfung (Raycast) für 3D-Bildschirme (deaktiviert, wenn UI offen ist)
            UpdateInteractionHint();
            
            // 2. Maus-Steuerung
            float scaledSensitivity = sensitivity * GameSettings.LookSpeed;
            // These are raw mouse deltas. Yaw accumulates without bounds; pitch is clamped to
            // ±verticalClamp (±60° by default).
            float mouseX = Input.GetAxis("Mouse X") * scaledSensitivity;
            float mouseY = Input.GetAxis("Mouse Y") * scaledSensitivity;
            yRotation += mouseX;
            xRotation -= mouseY;
            xRotation = Mathf.Clamp(xRotation, -verticalClamp, verticalClamp);

            // Yaw turns the chair base and pitch turns only the camera, so the chair follows the
            // view horizontally.
            chairBase.localRotation = Quaternion.Euler(0f, yRotation, 0f);
            chairCamera.transform.localRotation = Quaternion.Euler(xRotation, 0f, 0f);

            // 3. Fallback: Klick (falls physischer Raycast nicht gefeuert hat, prüfe per Raycast)
            if (Input.GetKeyDown(KeyCode.E))
            {
                // E either opens the desktop UI (when the desk or a monitor is hit) or stands up
                // (anything else or nothing).
                CheckInteractionTarget();
            }
        }
    }

    // --- Raycast-Prüfung für Weltraum-Text-Anzeige ---
    private void UpdateInteractionHint()
    {
        if (interactionHintCanvas == null) return;

        Ray interactionRay = new Ray(chairCamera.transform.position, chairCamera.transform.forward);
        bool showText = false;

        // Wir schießen einen unsichtbaren Sensor aus (UI-Layer werden ignoriert)
        RaycastHit hitObject;
        // Ignores the "UICanvas" and "UI" layers so world-space canvases do not block the ray.
        // Runs every frame while seated with the UI closed.
        if (Physics.Raycast(interactionRay, out hitObject, interactDistance, ~LayerMask.GetMask("UICanvas", "UI")))
        {
            // Hilfreiches Debug: welches Objekt wurde getroffen
            Debug.Log($"<color=cyan>[ChairController]</color> Sicht auf: <b>{hitObject.collider.gameObject.name}</b> | Tag: {hitObject.collider.tag} | Layer: {LayerMask.LayerToName(hitObject.collider.gameObject.layer)} | Distanz: {hitObject.distance:F2}m");

            // Prüfen ob es direkt ein 3D-Bildschirm ist
            bool hitDesk = hitObject.collider.gameObject == deskTransform?.gameObject ||
                           hitObject.collider.CompareTag("Desktop") ||
                           hitObject.collider.CompareTag("monitor");

            showText = hitDesk;
        }
        else
        {
            Debug.Log("<color=grey>[ChairController]</color> Kein Objekt im Sichtbereich.");
        }

        SetInteractionHint(showText);
    }

    private void SetInteractionHint(bool visible)
    {
        if (interactionHintCanvas != null && interactionHintCanvas.activeSelf != visible)
        {
            interactionHintCanvas.SetActive(visible);
        }
    }
    
    // Hilfsmethode zum An-/Abschalten der Audio-Listener
    private void SetAudioListener(bool useChair)
    {
        // includeInactive is true because playerObj is deactivated while seated.
        AudioListener playerListener = playerObj.GetComponentInChildren<AudioListener>(true);
        AudioListener chairListener = chairCamera.GetComponent<AudioListener>();

        if (playerListener != null && chairListener != null)
        {
            // Es darf nur einen aktiven AudioListener in der Szene geben!
            playerListener.enabled = !useChair; // Spieler-Ohren aus, wenn Stuhl an
            chairListener.enabled = useChair;   // Stuhl-Ohren an, wenn sitzend
        }
    }

    // Falls man im Sitzen trotzdem manuell klickt (z.B. wenn der Physik-Ball blockiert)
    private void CheckInteractionTarget()
    {
        Ray interactionRay = new Ray(chairCamera.transform.position, chairCamera.transform.forward);
        
        RaycastHit hitObject;
        int ignoreUiMask = ~LayerMask.GetMask("UICanvas", "UI");
        if (Physics.Raycast(interactionRay, out hitObject, interactDistance, ignoreUiMask))
        {
             Debug.Log($"<color=orange>[ChairController E]</color> Treffer: <b>{hitObject.collider.gameObject.name}</b> | Tag: '{hitObject.collider.tag}' | Layer: '{LayerMask.LayerToName(hitObject.collider.gameObject.layer)}' | Distanz: {hitObject.distance:F2}m | IstDesk: {hitObject.collider.gameObject == deskTransform?.gameObject}");
            if (hitObject.collider.gameObject == deskTransform?.gameObject || hitObject.collider.CompareTag("Desktop") || hitObject.collider.CompareTag("monitor"))
            {
                ToggleDesktopUI(true);
                return;
            }
        }
        else
        {
            Debug.Log($"<color=orange>[ChairController E]</color> Kein Treffer. Distanz: {interactDistance}m");
        }
        // Reached on any E press that does not hit the desk or a monitor.
        StandUp();
    }

    public void SitDown()
    {
        if (isOccupied) return;

        // --- Absicherung ---
        // Solange das allererste Tutorial noch nicht fertig ist, darf man sich NICHT hinsetzen
        if (TutorialManager.Instance != null && !TutorialManager.Instance.IsTutorialFinished("Principle2Tutorial"))
        {
            // Skript blockiert alles, solange Principle2Tutorial nicht beendet ist
            return; 
        }
        
        isOccupied = true;
        // Marks the start of the input cooldown that LateUpdate checks.
        sitTimestamp = Time.time + sitCooldown;

        Vector3 currentEuler = chairBase.localEulerAngles;
        // localEulerAngles returns 0–360; mapping values above 180 to negative keeps yaw
        // continuous, e.g. 350 → -10.
        yRotation = currentEuler.y > 180f ? currentEuler.y - 360f : currentEuler.y;
        xRotation = 0f; 

        if (desktopUI != null) desktopUI.SetActive(false);
        if (grabScript != null) grabScript.isLocked = true; 

        // Zoom offsets are relative to this position, captured at each sit-down. StandUp restores
        // it.
        originalCameraPosition = chairCamera.transform.localPosition;
        targetCameraPosition = originalCameraPosition;

        CharacterController cc = playerObj.GetComponent<CharacterController>();
        // An enabled CharacterController would override the direct position write. It stays
        // disabled until RepositionPlayerInFrontOfChair turns it back on.
        if (cc != null) cc.enabled = false;

        playerObj.transform.position = this.transform.position; 
        playerObj.SetActive(false);
        
        chairCamera.gameObject.SetActive(true);
        chairCamera.enabled = true;

        // --- Den Spieler selbst aus dem Rendering des Stuhl-Bildes ausschließen ---
        int playerLayer = LayerMask.NameToLayer("Player");
        // NameToLayer returns -1 for an undefined layer. In C#, 1 << -1 shifts by 31, so the guard
        // keeps an unrelated bit from being cleared.
        if (playerLayer != -1)
        {
            // Entfernt den Player-Layer aus dem Rendering-Filter der Stuhl-Kamera
            chairCamera.cullingMask &= ~(1 << playerLayer);
        }
        // ---------------------------------------------

        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        SetAudioListener(true);

        // --- Moving Guide starten ---
        if (TutorialManager.Instance != null && 
            !TutorialManager.Instance.IsTutorialFinished("Principle2Tutorial2") &&
            TutorialManager.Instance.IsTutorialFinished("Principle2Tutorial")) // <-- Sicherstellen, dass Principle2Tutorial abgeschlossen ist
        {
            Debug.Log("<color=yellow>[ChairController]</color> Principle2Tutorial2 wird gestartet...");
            GuideManager.Instance?.StartGuide(guideType, pathWaypoints, "Principle2Tutorial2");
        }
    }

    // --- MULTIPLAYER: Rotation von außen synchronisieren ---
    public void SyncRotation(float x, float y)
    {
        xRotation = x;
        yRotation = y;
        chairBase.localRotation = Quaternion.Euler(0f, yRotation, 0f);
        chairCamera.transform.localRotation = Quaternion.Euler(xRotation, 0f, 0f);
    }

    public void ToggleDesktopUI(bool state)
    {
        // Any call while Principle2Tutorial2 is unfinished completes it. This includes calls that
        // close the UI and calls with no desktopUI assigned.
        if (TutorialManager.Instance != null && 
            !TutorialManager.Instance.IsTutorialFinished("Principle2Tutorial2"))
        {
            Debug.Log("<color=yellow>[ChairController]</color> Principle2Tutorial wird gefinished...");
            TutorialManager.Instance.FinishCurrentTutorialExternCall("",  "Principle2Tutorial2");
        }
        if (desktopUI == null) return;
        
        desktopUI.SetActive(state);
        
        // HUD ausblenden, solange die Desktop-UI offen ist
        if (playerHUD != null)
        {
            playerHUD.SetActive(!state);
        }

        if (state) 
        {
            // The zoom itself happens gradually in LateUpdate.
            targetCameraPosition = originalCameraPosition + zoomedPositionOffset;
        }
        else 
        {
            targetCameraPosition = originalCameraPosition;
        }

        // The cursor is freed for the UI and locked again for mouse look when the UI closes.
        Cursor.lockState = state ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = state;

        // --- Bewegung komplett sperren/freigeben ---
        if (movementScript != null)
        {
            movementScript.enabled = !state; // Bewegung aus, wenn UI offen
        }
    }

    public void StandUp()
    {
        // LateUpdate stops reading input as soon as this is false.
        isOccupied = false;
        lockedByTutorialKey = null; // Sicherheitshalber zurücksetzen
        SetInteractionHint(false);

        chairCamera.enabled = false;
        chairCamera.gameObject.SetActive(false);
        
        targetCameraPosition = originalCameraPosition;
        chairCamera.transform.localPosition = originalCameraPosition;

        // The player object is reactivated before the repositioning below.
        playerObj.SetActive(true); 
        Camera playerCam = playerObj.GetComponentInChildren<Camera>();
        if (playerCam != null) playerCam.enabled = true;

        if (grabScript != null) grabScript.isLocked = false;
        if (movementScript != null) movementScript.enabled = true;

        // Spieler vor dem Sessel platzieren (in Blickrichtung des Sessels, Y des Spielers)
        RepositionPlayerInFrontOfChair();

        // Bildschirm immer zuklappen beim Aufstehen
        if (desktopUI != null) desktopUI.SetActive(false);

        SetAudioListener(false);
        
        if(TutorialManager.Instance != null &&
           TutorialManager.Instance.IsTutorialFinished("Principle2Tutorial2"))
        {
            // Activated only once Principle2Tutorial2 has finished.
            nextTrigger.SetActive(true);
        }
    }

    // --- Methode zum Abrufen des Status von außen ---
    public bool IsOccupied()
    {
        return isOccupied;
    }

    // --- Sperrt das Aufstehen, bis das genannte Tutorial abgeschlossen ist ---
    public void LockForTutorial(string tutorialKey)
    {
        // While set, LateUpdate returns before reading any input, so the player can neither look
        // around nor stand up. Cleared when the tutorial finishes or on StandUp.
        lockedByTutorialKey = tutorialKey;
    }

    // --- Platziert den Spieler vor dem Sessel (in Blickrichtung des Sessels, Y des Spielers) ---
    private void RepositionPlayerInFrontOfChair()
    {
        if (playerObj == null) return;

        Transform reference = chairBase != null ? chairBase : transform;

        // Vorwärtsrichtung: strikt die Blickrichtung des Sessels (ChairBase bzw. dieser Root)
        Vector3 chairForward = reference.forward;
        chairForward.y = 0f; // Nur Horizontalebene
        // The flattened forward is near zero when the chair faces straight up or down; the root's
        // forward is used then.
        if (chairForward.sqrMagnitude < 0.0001f)
        {
            // Fallback falls der Sessel exakt nach oben/unten zeigt
            chairForward = transform.forward;
        }
        chairForward.Normalize();

        // Ziel: X-Z-Position in Blickrichtung des Sessels, Y bleibt wie beim Spieler
        Vector3 target = reference.position + chairForward * standUpDistance;
        // Example: a chair base at (2, 0, 5) facing +Z with standUpDistance 1.2 gives (2, player
        // Y, 6.2), with the player facing away from the chair.
        target.y = playerObj.transform.position.y;

        CharacterController cc = playerObj.GetComponent<CharacterController>();
        // Disabled around the teleport because an enabled CharacterController would overwrite the
        // new position.
        if (cc != null) cc.enabled = false; // Teleport-sicher ausschalten

        playerObj.transform.SetPositionAndRotation(target, Quaternion.LookRotation(chairForward));

        if (cc != null) cc.enabled = true;
    }
}

/*
 * Lets the player operate a world-space canvas. While the player is within range and the camera
 * points roughly at this object, a hint appears and E toggles an interaction mode. Entering the
 * mode hides the HUD, can move the player to a stand point and turn body and camera toward the
 * canvas, disables movement and interaction scripts, and frees the cursor. Leaving it with E, with
 * Escape, or by disabling this component restores those states. Player references are resolved
 * once in Start, falling back to the scene's PlayerController.
 */
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;

public class CanvasInteractor : MonoBehaviour
{
    [Header("Zuweisungen (Spieler)")]
    [SerializeField] private GameObject playerObj;
    [SerializeField] private GameObject playerHUD;       // Das PlayerHUD-Objekt im Spieler-Prefab (ForUiManager)
    [SerializeField] private GameObject interactionHintUI; // Der kleine "Press E"-Hinweis

    [Header("Teleport & Kamera-Ausrichtung")]
    [SerializeField] private Transform playerStandPoint; // Leeres Objekt am Automaten
    [SerializeField] private Transform canvasTarget;     // Das leere Objekt im Prefab vor den Buttons
    [SerializeField] private Transform playerCameraTransform; 

    [Header("Reichweite")]
    [SerializeField] private float interactionRadius = 3.0f;

    [Header("Look At Settings")]
    [SerializeField] private float maxInteractionAngle = 35f;

    private MonoBehaviour movementScript;
    private MonoBehaviour playerInteractionScript; // Der Interaction/Hit-Check des Spielers
    private Camera playerCam;
    private Transform playerTransform;
    
    private bool isInteracting = false;

    private void Start()
    {
        if (playerObj == null)
        {
            // Used only when nothing is assigned. Without a PlayerController, playerTransform
            // stays null and Update returns at once.
            var pc = FindAnyObjectByType<PlayerController>();
            if (pc != null) playerObj = pc.gameObject;
        }

        if (playerObj != null)
        {
            playerTransform = playerObj.transform;
            // Holen deines Movement-Scripts
            movementScript = playerObj.GetComponent<PlayerController>(); 
            playerCam = playerObj.GetComponentInChildren<Camera>();
            
            // Suche nach der PlayerInteraction/PlayerHit Komponente
            playerInteractionScript = playerObj.GetComponentInChildren<PlayerInteraction>();
            if (playerInteractionScript == null)
            {
                // Alternativ direkt auf dem Root-Objekt suchen falls sie dort liegt
                playerInteractionScript = playerObj.GetComponent<PlayerInteraction>();
            }
        }
    }

    private void Update()
    {
        if (playerTransform == null) return;

        // Retried every frame until a main camera exists, so a camera created later is still
        // picked up.
        if (playerCameraTransform == null && Camera.main != null)
            playerCameraTransform = Camera.main.transform;

        float distance = Vector3.Distance(playerTransform.position, transform.position);
        // Distance is measured from the player body, while the angle below comes from the camera.
        // With radius 3, a player 2.5 units away passes and one 3.2 units away does not.
        bool isCloseEnough = distance <= interactionRadius;

        bool isLookingAtObject = false;
        if (isCloseEnough && playerCameraTransform != null)
        {
            Vector3 directionToVm = (transform.position - playerCameraTransform.position).normalized;
            // Angle between the view direction and the line to this object's pivot. At the default
            // 35°, looking 40° to the side hides the hint and ignores E.
            float angle = Vector3.Angle(playerCameraTransform.forward, directionToVm);
            if (angle <= maxInteractionAngle) isLookingAtObject = true;
        }

        if (isCloseEnough && isLookingAtObject)
        {
            // While interacting, the hint stays hidden, but E is still read below, so the same key
            // leaves the mode as long as the player stays in range and facing the object.
            if (interactionHintUI != null && !isInteracting) interactionHintUI.SetActive(true);

            // Nur ausloesen wenn kein TMP_InputField aktiv ist (sonst wuerde E-Taste
            // das Interaktions-Menu oeffnen waehrend man im Namenseingabefeld tippt)
            bool inputFieldActive = EventSystem.current != null &&
                EventSystem.current.currentSelectedGameObject != null &&
                EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>() != null;
            if (UnityEngine.InputSystem.Keyboard.current.eKey.wasPressedThisFrame && !inputFieldActive)
            {
                ToggleInteraction();
            }
        }
        else
        {
            if (interactionHintUI != null && interactionHintUI.activeSelf) interactionHintUI.SetActive(false);
        }

        if (isInteracting && UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            EndInteraction();
        }
    }

    private void ToggleInteraction()
    {
        if (isInteracting) EndInteraction();
        else StartInteraction();
    }

    private void StartInteraction()
    {
        isInteracting = true;
        
        if (interactionHintUI != null) interactionHintUI.SetActive(false);

        // 1. HUD ausblenden (falls PlayerHUD zugewiesen wurde)
        if (playerHUD != null) playerHUD.SetActive(false);

        // 2. Spieler zum Stand-Punkt teleportieren (falls zugewiesen)
        if (playerStandPoint != null)
        {
            CharacterController cc = playerObj.GetComponent<CharacterController>();
            // An enabled CharacterController overrides direct position changes, so it is switched
            // off for the teleport and back on right after.
            if (cc != null) cc.enabled = false; 

            playerTransform.position = playerStandPoint.position;
            
            if (cc != null) cc.enabled = true; 
        }

        // 3. Physisch zum Canvas-Ziel ausrichten (falls zugewiesen)
        if (canvasTarget != null && playerCam != null)
        {
            Vector3 directionToTarget = canvasTarget.position - playerTransform.position;
            // Zeroing y keeps the body upright and turns it only around Y. The camera's pitch
            // toward the target comes from the LookAt below.
            directionToTarget.y = 0;
            playerTransform.rotation = Quaternion.LookRotation(directionToTarget);
            playerCam.transform.LookAt(canvasTarget.position);
        }

        // 4. Bewegungs-Scripts deaktivieren -> Maus ist komplett frei
        if (movementScript != null) movementScript.enabled = false;
        // Keeps the player's own hit check from reacting to clicks on the canvas while the cursor
        // is free.
        if (playerInteractionScript != null) playerInteractionScript.enabled = false; // Deaktiviert den Raycast-Treffer-Check

        // 5. Maus freigeben für Cursor-Bedienung
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        // 6. Fokus säubern, damit keine UI-Doppelklicks passieren
        if (EventSystem.current != null)
        {
            // Clearing the selection stops a previously focused UI element from reacting to
            // keyboard or submit input.
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    private void EndInteraction()
    {
        isInteracting = false;
        
        // Maus zurück in den Shooter-Modus
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        // HUD wieder einblenden
        if (playerHUD != null) playerHUD.SetActive(true);

        // Movement-Scripts wieder aktivieren
        if (movementScript != null) movementScript.enabled = true;
        if (playerInteractionScript != null) playerInteractionScript.enabled = true; // Reaktiviert den Hit-Check

        CharacterController cc = playerObj.GetComponent<CharacterController>();
        if (cc != null) cc.enabled = true;

        // Fokus säubern
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Restores cursor, HUD and player scripts if the object is disabled or destroyed during an
    /// interaction.
    /// </summary>
    private void OnDisable()
    {
        if (isInteracting) EndInteraction();
    }
}

/*
 * Each frame, aims a ray from the screen centre and routes what it hits to highlighting, a press-E
 * hint and interactions. Update casts up to 10 units against interactableLayer, remembers the hit
 * in currentTarget and colours the crosshair, with one colour for terminals and another for other
 * objects. For objects carrying a target tag it shows or hides tagCanvas, which acts as the hint.
 * On E within interactionDistance, the press goes to the first match among terminal, door, brush,
 * principle canvas, chair and tutorial chair. A left click goes to UI buttons or input fields.
 * ClearCurrentHighlight resets the shared target state whenever the aim leaves an object.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using DrawingSystem;

[RequireComponent(typeof(Camera))]
public class PlayerInteraction : MonoBehaviour
{
    [Header("Interaktions-Einstellungen")]
    [Tooltip("Maximale Reichweite für Interaktionen (z.B. E-Taste drücken).")]
    [SerializeField] private float interactionDistance = 4f;
    /// <summary>
    /// Awake also ORs in the InteractibleSolid layer when it exists.
    /// </summary>
    [SerializeField] private LayerMask interactableLayer;

    [Header("UI Referenzen")]
    [SerializeField] private Image crosshairImage;
    [SerializeField] private Color normalColor = Color.white;
    [SerializeField] private Color highlightColor = Color.green;
    [SerializeField] private Color terminalColor = Color.cyan;

    [Header("Objekt-Aktivierungs-Canvas")]
    [Tooltip("Das Canvas, das bei den definierten Tags aktiviert werden soll.")]
    [SerializeField] private GameObject tagCanvas;
    [Tooltip("Ab welcher Nähe (in Metern) soll das Canvas aufploppen?")]
    [SerializeField] private float canvasActivationDistance = 2.5f;
    [Tooltip("Liste aller Tags, bei denen das Canvas aufploppen soll.")]
    [SerializeField] private List<string> targetTags = new List<string> { "Tag1", "Tag2" };
    [Tooltip("Tags, bei denen das Canvas NUR angezeigt wird, wenn der Spieler sitzt.")]
    [SerializeField] private List<string> sittingOnlyTags = new List<string>();
    /// <summary>
    /// While its isOccupied is true, Update clears any highlight and does nothing else.
    /// </summary>
    [SerializeField] private ChairController chairController;

    [Tooltip("Wenn aktiv, wird der ePress-Hinweis für Canvas-Objekte nur angezeigt, wenn der Spieler von vorne auf das Canvas schaut (nicht von hinten durch die Wand). Die sichtbare Vorderseite eines Unity-Canvas zeigt in +transform.forward. Falls dein Canvas anders herum orientiert ist, diese Option deaktivieren.")]
    [SerializeField] private bool canvasFrontIsForward = true;

    public float CanvasActivationDistance => canvasActivationDistance;

    [Header("DrawingTool")]
    [SerializeField] private Drawing2DTool drawingTool;

    private Camera cam;
    /// <summary>
    /// Object hit on the previous frame, or null. Comparing it with the new hit detects when the
    /// aim moves, which drives the pointer enter and exit events.
    /// </summary>
    private GameObject currentTarget;
    /// <summary>
    /// Built once and reused for every ExecuteEvents call, so it is tied to whichever EventSystem
    /// was current at Awake.
    /// </summary>
    private PointerEventData pointerData;

    private void Awake()
    {
        cam = GetComponent<Camera>();
        pointerData = new PointerEventData(EventSystem.current);

        // Starts hidden; only the raycast logic in Update turns it on.
        if (tagCanvas != null) tagCanvas.SetActive(false);

        // NameToLayer returns -1 for an unknown layer name, and the mask is then left unchanged.
        // Layer 8, for example, adds bit value 256.
        int solidLayer = LayerMask.NameToLayer("InteractibleSolid");
        if (solidLayer != -1)
        {
            interactableLayer |= (1 << solidLayer);
        }

        Debug.Log("<color=white>[PlayerInteraction]</color> System initialisiert.");
    }

    public void ToggleCrosshair(bool visible)
    {
        if (crosshairImage != null)
        {
            // Color.clear hides the crosshair without disabling the Image. Update and
            // ClearCurrentHighlight can overwrite this colour later.
            crosshairImage.color = visible ? normalColor : Color.clear;
        }
    }

    private void Update()
    {
        // Wenn der Spieler an einem Terminal sitzt, darf nichts aktiviert oder versteckt werden
        if (chairController != null && chairController.isOccupied)
        {
            // Also hides the hint and sends pointer exit to the object that was hovered before
            // sitting down.
            if (currentTarget != null)
            {
                ClearCurrentHighlight();
            }
            return;
        }

        bool isEventSystemUsingInput = EventSystem.current.IsPointerOverGameObject();

        // Wenn der Mauszeiger über UI liegt ODER der Mauszeiger frei ist (UI aktiv/pausiert)
        if (isEventSystemUsingInput || Cursor.lockState == CursorLockMode.None)
        {
            if (crosshairImage != null) crosshairImage.color = Color.clear;
            return; 
        }

        // Viewport (0.5, 0.5) is the screen centre, where the crosshair sits.
        Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));
        Debug.DrawRay(ray.origin, ray.direction * 10f, Color.red);
        
        if (Physics.Raycast(ray, out RaycastHit hit, 10f, interactableLayer))
        {
            GameObject hitObj = hit.collider.gameObject;
            
            // --- CANVAS-AKTIVIERUNG PRÜFEN ---
            // Prüfen, ob das getroffene Objekt eines der definierten Tags hat (oder Eltern-Objekt hat)
            if (HasMatchingTag(hitObj))
            {
                // Prüfen ob die Tür zum getroffenen Objekt gehört und ob sie offen ist
                DoorInteraction hitDoor = hitObj.GetComponentInParent<DoorInteraction>() ?? hitObj.GetComponentInChildren<DoorInteraction>();
                bool isOpenDoor = hitDoor != null && hitDoor.IsOpen;
                
                bool isSittingOnlyTag = HasSittingOnlyTag(hitObj);
                bool isPlayerSitting = chairController != null && chairController.isOccupied;
                
                // Prüfen, ob das Tier einen Hinweis haben will
                AnimalGuide guide = hitObj.GetComponentInParent<AnimalGuide>() ?? hitObj.GetComponentInChildren<AnimalGuide>();
                // The hint is suppressed while a guide exists and is not waiting for interaction.
                bool isAnimalActive = guide != null && !guide.IsWaitingForInteraction;

                // Prüfen, ob das Tagebuch noch aufgehoben werden kann
                DiaryBookPickup diaryPickup = hitObj.GetComponentInParent<DiaryBookPickup>() ?? hitObj.GetComponentInChildren<DiaryBookPickup>();
                bool isDiaryNotInteractable = diaryPickup != null && !diaryPickup.CanBePickedUp;

                // Prüfen, ob Pflanze interagiert werden kann (bereits gepickt -> wird ignoriert)
                PlantPickup plantPickup = hitObj.GetComponentInParent<PlantPickup>() ?? hitObj.GetComponentInChildren<PlantPickup>();
                bool isPlantNotInteractable = plantPickup != null && !plantPickup.CanBePickedUp;

                // Prüfen, ob das Canvas von hinten durch die Wand anvisiert wird (kein echter Treffer)
                bool isBehindCanvas = IsCanvasHitFromBehind(hit);

                // ePress-Hinweis anzeigen oder ausblenden
                if (!isOpenDoor && !isAnimalActive && !isDiaryNotInteractable && !isPlantNotInteractable && !isBehindCanvas && ((!isSittingOnlyTag) || isPlayerSitting))
                {
                    if (tagCanvas != null && hit.distance <= canvasActivationDistance)
                    {
                        // The activeSelf checks avoid calling SetActive every frame when nothing
                        // changes.
                        if (!tagCanvas.activeSelf) tagCanvas.SetActive(true);
                    }
                    else if (tagCanvas != null)
                    {
                        if (tagCanvas.activeSelf) tagCanvas.SetActive(false);
                    }
                }
                else if (tagCanvas != null && tagCanvas.activeSelf)
                {
                    if (tagCanvas.activeSelf) tagCanvas.SetActive(false);
                }
            }
            // --------------------------------------

            if (hitObj != currentTarget)
            {
                ClearCurrentHighlight();
                currentTarget = hitObj;

                // Check if it's a terminal FIRST
                TerminalInteraction term = currentTarget.GetComponentInParent<TerminalInteraction>();
                if (term == null) term = currentTarget.GetComponentInChildren<TerminalInteraction>();

                // Terminals get their own colour and receive no pointer enter event.
                if (term != null)
                {
                    if (crosshairImage != null) crosshairImage.color = terminalColor;
                }
                else
                {
                    // Standard UI Highlighting (für Buttons/Inputfields im VR oder Welt-Canvas)
                    ExecuteEvents.Execute(currentTarget, pointerData, ExecuteEvents.pointerEnterHandler);
                    
                    if (crosshairImage != null) crosshairImage.color = highlightColor;
                }
            }

            // --- Aktionen ---
            bool allowInput = PlayerControllerManager.Instance == null || PlayerControllerManager.Instance.CanInteract;
            if (allowInput && Input.GetKeyDown(KeyCode.E))
            {
                if (hit.distance > interactionDistance)
                {
                    Debug.LogWarning($"<color=red>[Interaction]</color> Zu weit weg für Interaktion! Distanz: {hit.distance}m (Erlaubt: {interactionDistance}m)");
                    // Returning here also skips the mouse click check for this frame.
                    return;
                }

                // The checks run in a fixed priority: terminal, door, brush, principle, chair,
                // tutorial chair. Each hit except principle returns, so the first match consumes
                // the press.
                TerminalInteraction term = currentTarget.GetComponentInParent<TerminalInteraction>();
                if (term == null) term = currentTarget.GetComponentInChildren<TerminalInteraction>();

                if (term != null)
                {
                    term.EnterTerminal();
                    return;
                }

                DoorInteraction door = currentTarget.GetComponentInParent<DoorInteraction>();
                if (door == null) door = currentTarget.GetComponentInChildren<DoorInteraction>();

                if (door != null)
                {
                    door.Interact();
                    return;
                }

                // Drawing-System auf im Raum vorhandene Stifte prüfen
                DrawingSystem.Drawing2DTool tool = UnityEngine.Object.FindFirstObjectByType<DrawingSystem.Drawing2DTool>();

                // 1. Interaktion mit Stift im 3D-Raum?
                if (currentTarget != null)
                {
                    DrawingSystem.Brush brushInRoom = currentTarget.GetComponentInParent<DrawingSystem.Brush>();
                    if (brushInRoom == null) brushInRoom = currentTarget.GetComponentInChildren<DrawingSystem.Brush>();
                    
                    if (brushInRoom != null)
                    {
                        // The brush's own tool takes precedence over the one found by the search.
                        if (brushInRoom.drawing2DTool != null) tool = brushInRoom.drawing2DTool; // die Pinnwand stellt die Stifte aufs neue Bild um
                        if (tool != null)
                        {
                            // Pen (Tag: Brush) im 3D-Raum: Aktiv setzen und dann direkt zeichnen
                            tool.activeBrush = brushInRoom;
                            // activeBrush must be set before toggling, so drawing starts with this
                            // brush.
                            tool.ToggleDrawingMode();
                        }
                        // Returns even when no tool was found, so a brush always consumes the
                        // press.
                        return;
                    }
                }

                // 2. Interaktion mit Prinzip-Canvas?
                PrincipleTarget principle = currentTarget.GetComponentInParent<PrincipleTarget>();
                if (principle == null) principle = currentTarget.GetComponentInChildren<PrincipleTarget>();

                if (principle != null)
                {
                    // No return follows, so the same press still reaches the chair checks below if
                    // a chair is in the same hierarchy. StartPresentation marks the theory as
                    // finished, shows the slide and syncs with the server.
                    PrincipleManager.Instance.StartPresentation(principle.principleKey);
                }

                // Check if it's a chair
                ChairController chair = currentTarget.GetComponentInParent<ChairController>();
                if (chair == null) chair = currentTarget.GetComponentInChildren<ChairController>();

                if (chair != null)
                {
                    chair.SitDown();
                    return;
                }

                TutorialChairController tutorialChair = currentTarget.GetComponentInParent<TutorialChairController>();
                if (tutorialChair == null) tutorialChair = currentTarget.GetComponentInChildren<TutorialChairController>();

                if (tutorialChair != null)
                {
                    tutorialChair.SitDown();
                    return;
                }
            }

            if (Input.GetMouseButtonDown(0))
            {
                // Clicks use the same distance limit as E presses.
                if (hit.distance <= interactionDistance)
                {
                    HandleMouseClick(hitObj);
                }
            }
        }
        else
        {
            // A missed ray clears the target, which resets the crosshair and hides the hint.
            if (currentTarget != null) ClearCurrentHighlight();
        }
    }

    /// <summary>
    /// Prüft, ob der Spieler von hinten auf das Canvas schaut, zu dem der getroffene Collider gehört.
    /// </summary>
    /// <param name="hit">RaycastHit vom Spieler-Ray</param>
    /// <returns>true, wenn kein echter Treffer auf der Vorderseite vorliegt, sondern der Spieler von hinten durch die Wand schaut.</returns>
    private bool IsCanvasHitFromBehind(RaycastHit hit)
    {
        // GetComponentInParent includes the collider's own object, so the nearest canvas at or
        // above the collider decides. Non-canvas hits never count as behind.
        Canvas hitCanvas = hit.collider.GetComponentInParent<Canvas>();
        if (hitCanvas == null)
        {
            // Kein Canvas in der Hierarchie über dem getroffenen Collider -> normal behandeln.
            return false;
        }

        Transform canvasTransform = hitCanvas.transform;
        Vector3 canvasFacing = canvasFrontIsForward ? canvasTransform.forward : -canvasTransform.forward;
        // The test uses the camera position against the canvas pivot, not the ray direction.
        Vector3 toPlayer = cam.transform.position - canvasTransform.position;

        // Steht der Spieler nicht im Vorderseiten-Halbraum des Canvas -> Treffer von hinten
        return Vector3.Dot(canvasFacing, toPlayer) <= 0f;
    }

    private bool HasSittingOnlyTag(GameObject obj)
    {
        if (obj == null) return false;

        // Uses the same direct-parent matching as HasMatchingTag, but against sittingOnlyTags.
        foreach (string tag in sittingOnlyTags)
        {
            if (string.IsNullOrEmpty(tag)) continue;
            
            // Direkter Treffer des Objekts?
            if (obj.CompareTag(tag)) return true;
            
            // Treffer auch bei übergeordnetem Objekt (Parent) prüfen
            if (obj.transform.parent != null && obj.transform.parent.CompareTag(tag)) return true;
        }
        return false;
    }

    private bool HasMatchingTag(GameObject obj)
    {
        if (obj == null) return false;

        foreach (string tag in targetTags)
        {
            if (string.IsNullOrEmpty(tag)) continue;
            
            // Direkter Treffer des Objekts?
            if (obj.CompareTag(tag)) return true;
            
            // Treffer auch bei übergeordnetem Objekt (Parent) prüfen
            if (obj.transform.parent != null && obj.transform.parent.CompareTag(tag)) return true;
        }
        return false;
    }

    private void HandleMouseClick(GameObject hitObj)
    {
        // Klick-Event ausführen
        Button btn = hitObj.GetComponentInParent<Button>();
        // Buttons win over input fields. The click event goes to the Button's object, which may be
        // a parent of the collider.
        if (btn != null && btn.interactable)
        {
            ExecuteEvents.Execute(btn.gameObject, pointerData, ExecuteEvents.pointerClickHandler);
            return;
        }

        // InputField fokussieren
        TMP_InputField input = hitObj.GetComponentInParent<TMP_InputField>();
        if (input != null && input.interactable)
        {
            // Activating and then selecting the field gives it keyboard focus for typing.
            input.ActivateInputField();
            input.Select();
        }
    }

    private void ClearCurrentHighlight()
    {
        // Does nothing without a target. Otherwise it restores normalColor, which also brings back
        // a crosshair hidden by ToggleCrosshair(false).
        if (currentTarget != null)
        {
            if (tagCanvas != null && tagCanvas.activeSelf)
            {
                tagCanvas.SetActive(false);
            }

            ExecuteEvents.Execute(currentTarget, pointerData, ExecuteEvents.pointerExitHandler);
            currentTarget = null;
            if (crosshairImage != null) crosshairImage.color = normalColor;
        }
    }
}

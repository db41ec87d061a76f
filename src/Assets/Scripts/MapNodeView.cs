/*
 * Shows one role as a draggable node on the map and passes pointer input on it to the map. Bind
 * copies the role's position, picks an icon or a collab preview and fills the name and role
 * labels. It then measures the node's boxes, which other code reads through LocalAttachRects;
 * RefreshFromData and the localized You label measure them again whenever the text changes.
 * RENRIRENViewController.MapEditingAllowed decides whether input edits the layout. When editing is
 * allowed, drags move the node and store its position through RENRIRENManager, right and left
 * presses build flows, and a double-click opens the rename prompt. Otherwise a drag only moves a
 * ghost image, and the role is offered to SourceSinkPanelView on release.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Localization;

public class MapNodeView : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerDownHandler, IPointerClickHandler
{
    [Header("Anzeige")]
    [SerializeField] private TMP_Text nameText;
    [Tooltip("Zeigt die Rolle, die diese Person darstellt (unter dem Namen).")]
    [SerializeField] private TMP_Text roleText;
    [SerializeField] private Image background;
    [Tooltip("Zeigt das in eine RenderTexture gerenderte Klon-Modell (wie in der Collab-Liste).")]
    [SerializeField] private RawImage preview;

    [Tooltip("Optional: Button, der den Knoten wieder von der Map entfernt.")]
    [SerializeField] private Button removeButton;

    private RectTransform rectTransform;
    private MapController map;
    private Guid roleId;
    private Role role;
    private Collab previewCollab;

    /// <summary>Eigene Boxen in Knotenkoordinaten.</summary>
    private readonly List<Rect> localAttachRects = new List<Rect> { new Rect(-50f, -50f, 100f, 100f) };
    /// <summary>
    /// Difference between the node anchor and the pointer in map coordinates, taken at drag start
    /// and added back on every drag step.
    /// </summary>
    private Vector2 grabOffset;
    /// <summary>
    /// Created only for the You node; its handler writes the localized name.
    /// </summary>
    private LocalizedString youLabel;
    /// <summary>Ziehbild, solange die Map nicht bearbeitet werden darf.</summary>
    private DragGhost ghost;

    public RectTransform RectTransform => rectTransform;
    /// <summary>Eigene Boxen in RectTransform-lokalen Koordinaten: Körper zuerst, dann Name und Rolle.</summary>
    public IReadOnlyList<Rect> LocalAttachRects => localAttachRects;
    public Guid RoleId => roleId;
    /// <summary>
    /// Guid.Empty before Bind, and also for roles that have no collab.
    /// </summary>
    public Guid CollabId => role != null ? role.CollabId : Guid.Empty;
    public bool IsYou => role != null && role.IsYou;

    private void Awake()
    {
        // Bind uses this cached RectTransform, so Bind must run after Awake.
        rectTransform = GetComponent<RectTransform>();
        RenrirenTextStyle.ApplyToHierarchy(gameObject);
    }

    private void OnEnable()
    {
        RENRIRENViewController.ModeChanged += ApplyViewMode;
        // Applies the current mode right away on enable, because mode changes made while the node
        // was disabled were not received.
        ApplyViewMode(RENRIRENViewController.Mode);
    }

    private void OnDisable()
    {
        RENRIRENViewController.ModeChanged -= ApplyViewMode;
        DiscardGhost();
    }

    private void ApplyViewMode(RENRIRENViewMode mode)
    {
        // The remove button is shown only in Map mode. RefreshPreview also runs here, so a pending
        // collab preview is assigned when the node becomes enabled.
        if (removeButton != null) removeButton.gameObject.SetActive(mode == RENRIRENViewMode.Map);
        RefreshPreview();
    }

    /// <summary>Setzt das Klon-Vorschaubild, solange noch keines gesetzt ist.</summary>
    private void RefreshPreview()
    {
        // Returns when a texture is already present, so it never replaces the icon or preview set
        // by Bind. Before Bind, previewCollab is null and nothing happens.
        if (preview == null || previewCollab == null || preview.texture != null)
        {
            return;
        }
        RawImageUtil.SetTexture(preview, CollabPreviewStudio.GetOrCreate(previewCollab));
    }

    /// <summary>
    /// Requires a non-null role, whose Id is read at once, and an Awake that has already run.
    /// Exactly one of three branches sets the picture: the You node, a role without a collab, or a
    /// role linked to a collab.
    /// </summary>
    public void Bind(Role role, MapController controller)
    {
        map = controller;

        roleId = role.Id;
        this.role = role;
        // MapX and MapY are used directly as the node's anchored position.
        rectTransform.anchoredPosition = new Vector2(role.MapX, role.MapY);

        if (background != null)
        {
            background.color = Color.white;
        }

        if (role.IsYou)
        {
            previewCollab = null;
            // The name text is not set here for the You node; OnYouLabelChanged fills it with the
            // localized string.
            RawImageUtil.SetTexture(preview, RawImageUtil.LoadCachedTexture(RawImageUtil.PersonIconResourceName));
            if (preview != null)
            {
                preview.color = Color.black;
            }

            if (nameText != null)
            {
                nameText.color = Color.black; // keep the player identity readable.
            }
            // Untertitel des Kernknotens reagiert auf Sprachwechsel.
            SetupYouLabel();
        }
        else if (role.CollabId == Guid.Empty)
        {
            previewCollab = null;
            RawImageUtil.SetTexture(preview, RawImageUtil.LoadCachedTexture(RawImageUtil.PersonIconResourceName));
            if (preview != null)
            {
                // TintColor is parsed as an HTML colour string, so "#FF0000" gives red. An empty
                // or unparsable value leaves the icon white.
                preview.color = !string.IsNullOrEmpty(role.TintColor)
                    && UnityEngine.ColorUtility.TryParseHtmlString(role.TintColor, out var c)
                    ? c
                    : Color.white;
            }
            if (nameText != null)
            {
                nameText.text = role.Name;
            }
        }
        else
        {
            // If GetCollab returns null, the label falls back to the role name.
            var collab = controller.GetCollab(role.CollabId);
            previewCollab = collab;
            if (nameText != null)
            {
                nameText.text = collab != null ? collab.Name : role.Name;
            }

            RawImageUtil.SetTexture(preview, CollabPreviewStudio.GetOrCreate(collab));
        }

        if (roleText != null)
        {
            roleText.text = role.Description ?? string.Empty;
            roleText.color = controller.RoleTextColor;
        }

        if (removeButton != null)
        {
            // Old listeners are removed so that binding again does not stack several RemoveNode
            // calls on one click. The lambda reads roleId at click time.
            removeButton.onClick.RemoveAllListeners();
            removeButton.onClick.AddListener(() => map.RemoveNode(roleId));
        }

        // Texte stehen erst jetzt fest, daher die Boxen neu messen.
        RecalculateAttachRects();
    }

    /// <summary>
    /// Aktualisiert Namensetikett und Rollenetikett, ohne den Knoten neu zu erstellen.
    /// </summary>
    public void RefreshFromData()
    {
        // Does nothing before Bind.
        if (role == null) return;

        // You node: its name label is localised in OnYouLabelChanged, never overwritten here.
        if (!role.IsYou)
        {
            // Only the name label and previewCollab are updated here; the preview texture is left
            // unchanged.
            var collab = map.GetCollab(role.CollabId);
            previewCollab = collab;
            if (nameText != null)
            {
                nameText.text = collab != null ? collab.Name : role.Name;
            }
        }

        if (roleText != null)
        {
            // The label colour is not touched; only Bind sets it.
            roleText.text = role.Description ?? string.Empty;
        }

        RecalculateAttachRects();
    }

    /// <summary>
    /// Eigene Boxen in Knotenkoordinaten: zuerst der Knoten-Hintergrund, dann Name und Rolle,
    /// sofern sie Text enthalten.
    /// </summary>
    private void RecalculateAttachRects()
    {
        // Index 0 is always the body box: the background, or the node itself when no background is
        // assigned. Name and role boxes follow only when their text measures a non-zero size, so
        // the list holds one to three entries.
        localAttachRects.Clear();
        var body = background != null ? background.rectTransform : rectTransform;
        localAttachRects.Add(LocalRectOf(body));
        Rect nameRect = LocalTextRect(nameText);
        if (nameRect.width > 0f || nameRect.height > 0f) localAttachRects.Add(nameRect);
        Rect roleRect = LocalTextRect(roleText);
        if (roleRect.width > 0f || roleRect.height > 0f) localAttachRects.Add(roleRect);
    }

    /// <summary>Box eines Kindes in Knotenkoordinaten, in seiner Rect-Größe.</summary>
    private Rect LocalRectOf(RectTransform child)
    {
        if (child == null) return new Rect(0f, 0f, 0f, 0f);
        return LocalBoxAround(child, child.rect.size);
    }

    /// <summary>Box eines Textes in Knotenkoordinaten, in seiner bevorzugten Größe.</summary>
    private Rect LocalTextRect(TMP_Text text)
    {
        // Null or empty text gives a zero rect, which RecalculateAttachRects skips.
        if (text == null || string.IsNullOrEmpty(text.text)) return new Rect(0f, 0f, 0f, 0f);
        // GetPreferredValues gives the size the text needs, so the box hugs the visible text
        // rather than the whole label rect. For a label centred at (0, -60) in the node with a
        // preferred size of 80 × 20, the box is (-40, -70, 80, 20).
        return LocalBoxAround(text.rectTransform, text.GetPreferredValues());
    }

    private Rect LocalBoxAround(RectTransform child, Vector2 size)
    {
        // The centre passes through world space, so the child's offset under any nested parents
        // ends up in this node's local coordinates. The size is used as given.
        Vector3 worldCenter = child.TransformPoint(child.rect.center);
        Vector2 localCenter = rectTransform.InverseTransformPoint(worldCenter);
        return new Rect(localCenter.x - size.x * 0.5f, localCenter.y - size.y * 0.5f, size.x, size.y);
    }

    /// <summary>Untertitel des Kernknotens auf LocalizedString umstellen.</summary>
    private void SetupYouLabel()
    {
        // Looked up in the "UI" table. Adding the handler makes it run once the string is
        // available and again on each locale change.
        youLabel = new LocalizedString("UI", "you");
        youLabel.StringChanged += OnYouLabelChanged;
    }

    /// <summary>
    /// Übernimmt die Übersetzung und misst die Boxen neu, da sich die Textbreite ändert.
    /// </summary>
    private void OnYouLabelChanged(string value)
    {
        if (nameText != null)
        {
            nameText.text = value;
        }
        RecalculateAttachRects();
    }

    /// <summary>
    /// Meldet den LocalizedString ab, damit ein Sprachwechsel die zerstörte View nicht mehr aufruft.
    /// </summary>
    private void OnDestroy()
    {
        if (youLabel != null)
        {
            youLabel.StringChanged -= OnYouLabelChanged;
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Only the left button drags.
        if (map == null || eventData.button != PointerEventData.InputButton.Left) return;
        if (!RENRIRENViewController.MapEditingAllowed) // Study modes remain a view, not a layout editor.
        {
            // When editing is not allowed, the node stays where it is and a ghost image follows
            // the pointer instead.
            ghost = DragGhost.Create(this, 0.7f);
            ghost?.Move(eventData.position);
            return;
        }

        // Grab-Offset zwischen Knoten-Anker und Zeiger, damit der Knoten beim Ziehen nicht springt.
        grabOffset = rectTransform.anchoredPosition - map.ScreenToMapPosition(eventData.position);
        rectTransform.SetAsLastSibling(); // Knoten liegt bei Ueberlappung vorn
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (map == null || eventData.button != PointerEventData.InputButton.Left) return;

        if (!RENRIRENViewController.MapEditingAllowed)
        {
            if (ghost != null) ghost.Move(eventData.position);
            return;
        }

        // Pointer position plus the offset from OnBeginDrag. With an offset of (10, 5) and the
        // pointer at map position (300, 200), the node anchor moves to (310, 205).
        rectTransform.anchoredPosition = map.ScreenToMapPosition(eventData.position) + grabOffset;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // Without a RENRIRENManager instance, nothing is stored or dropped.
        if (map == null || RENRIRENManager.Instance == null) return;
        if (eventData.button != PointerEventData.InputButton.Left) return;

        if (!RENRIRENViewController.MapEditingAllowed)
        {
            DiscardGhost(); // nothing moved
            // TryDropRole receives the role id and the screen point of the release. The call is
            // skipped when no SourceSinkPanelView instance exists.
            SourceSinkPanelView.Instance?.TryDropRole(roleId, eventData.position);
            return;
        }

        // The position is stored only when the drag ends; the positions in between exist only on
        // the RectTransform.
        RENRIRENManager.Instance.UpdateRolePosition(roleId, rectTransform.anchoredPosition);
    }

    private void DiscardGhost()
    {
        // Does nothing when there is no ghost. OnDisable also calls this, so a ghost does not
        // outlive a disabled node.
        ghost?.Destroy();
        ghost = null;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (map == null) return;
        if (!RENRIRENViewController.MapEditingAllowed) return; // Flows are not a hidden second editing layer.

        // A right press starts a flow from this node. A left press while a flow is being linked
        // tries to finish that flow here.
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            map.StartFlowFrom(roleId);
        }
        else if (eventData.button == PointerEventData.InputButton.Left && map.IsLinking)
        {
            map.TryCompleteFlow(roleId);
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (map == null || role == null) return;
        if (!RENRIRENViewController.MapEditingAllowed) return; // study modes keep nodes view-only
        if (eventData.button != PointerEventData.InputButton.Left) return;
        // Only double-clicks open the prompt.
        if (eventData.clickCount != 2) return;

        // The You node passes an empty current name and false as the second argument. Other nodes
        // pass the collab's name, or the role name when no collab is found.
        string currentName = role.IsYou
            ? string.Empty
            : (map.GetCollab(role.CollabId)?.Name ?? role.Name);

        // The prompt calls these callbacks later, and they read roleId at that time; the map then
        // applies the rename or removes the node.
        MapNodeRenamePrompt.Show(currentName, !role.IsYou, role.Description ?? string.Empty,
            (newName, newDescription) => map.ApplyNodeRename(roleId, newName, newDescription),
            () => map.RemoveNode(roleId),
            null);
    }
}

/*
 * Builds a pannable, zoomable diagram of the current map's roles as square icon nodes and its
 * flows as arrows, all under one content rect inside a masked viewport. Show builds the scaffold
 * once (content rect, transparent input catcher, empty-state hint, localized strings), waits for
 * the map document to load, then calls Rebuild. Rebuild destroys the previous nodes, arrows and
 * their per-object materials, draws flows first and nodes over them, then scales and centers the
 * content to fit. Drag and scroll events reach the view through DiaryMapInputRelay on the catcher
 * and move or scale the content rect. Localization subscriptions are kept so OnDestroy can remove
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// The viewport is this object's RectTransform, so EnsureBuilt casts transform without a check.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class DiaryMapView : MonoBehaviour
{
    private const float NodeSize = 100f;
    private const float PreviewPadding = 12f;
    private const float NameTextY = 68f;
    private const float RoleTextY = -66f;
    private const float NameFontSize = 36f;
    private const float RoleFontSize = 22f;
    private static readonly Color YouTintColor = Color.black;
    /// <summary>
    /// Holds the English default until the localized "you" string arrives; BuildNode reads it at
    /// build time, so nodes already built keep the older text until the next Rebuild.
    /// </summary>
    private string youLabelText = "You";
    /// <summary>
    /// Each localized string is stored with its handler so OnDestroy can unsubscribe exactly the
    /// delegate that was added.
    /// </summary>
    private readonly List<(LocalizedString str, LocalizedString.ChangeHandler handler)> bindings = new();
    private const float LineThickness = 4f;
    private const float HeadLength = 18f;
    private static readonly Color RoleTextColor = new Color(0.16f, 0.50f, 0.86f);
    private static readonly Color FlowColor = new Color(0.15f, 0.6f, 1f);
    private static readonly Color NewFlowColor = new Color(0.6f, 0.3f, 0.85f);
    private const float DashPeriod = 16f;
    /// <summary>
    /// Loaded lazily by ApplyDash and shared by every instance; if the resource is missing it stays
    /// null and lines are drawn solid.
    /// </summary>
    private static Shader dashShader;
    /// <summary>
    /// One material per dashed segment; Rebuild destroys them before creating new ones.
    /// </summary>
    private readonly List<Material> dashMaterials = new();
    private const float ZoomSpeed = 0.05f;
    /// <summary>
    /// MinZoom and MaxZoom bound both the initial fit and scroll zoom.
    /// </summary>
    private const float MinZoom = 0.1f;
    private const float MaxZoom = 2.5f;
    private const float FitPadding = 150f;
    private const float InitialFitZoomFactor = 0.8f;

    private RectTransform viewport;
    private RectTransform content;
    private TextMeshProUGUI emptyHint;
    private bool built;
    private const float LabelPadding = 24f;
    private const float MinSegmentLength = 8f;

    /// <summary>
    /// Null for overlay canvases, otherwise the root canvas's world camera, as RectTransformUtility
    /// expects for screen-to-local conversion.
    /// </summary>
    private Camera EventCamera
    {
        get
        {
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return null;
            var rootCanvas = canvas.rootCanvas;
            return rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera;
        }
    }

    /// <summary>
    /// Enable and disable are paired, so each Acquire is matched by a Release.
    /// </summary>
    private void OnEnable() => CollabPreviewStudio.Acquire();
    private void OnDisable() => CollabPreviewStudio.Release();

    /// <summary>Opens the map: builds once, then ensures the RENRIREN document is loaded and renders it.</summary>
    public async void Show()
    {
        EnsureBuilt();

        // Map data lives in the .renriren, which on a fresh launch is only loaded when the workspace
        // opens. Make sure it is loaded before rendering.
        if (RENRIRENManager.Instance != null)
            await RENRIRENManager.Instance.EnsureRenrirenLoadedAsync();

        // Runs after the await, so the nodes reflect whatever map is loaded by then.
        Rebuild();
    }

    private void EnsureBuilt()
    {
        // Repeated Show calls skip this and reuse the same content, catcher and hint.
        if (built) return;
        built = true;

        viewport = (RectTransform)transform;
        var background = GetComponent<Image>();
        if (background == null) background = gameObject.AddComponent<Image>();
        // Almost invisible background; the Mask uses it to clip panned or zoomed content to the
        // viewport, and raycasts are left to the catcher.
        background.color = new Color(0.96f, 0.96f, 0.94f, 0.01f);
        background.raycastTarget = false;

        var mask = GetComponent<Mask>();
        if (mask == null) mask = gameObject.AddComponent<Mask>();
        mask.showMaskGraphic = true;

        // Content stretches over the viewport with a center pivot, and children anchor at its
        // center, so map coordinates are measured from the middle.
        var contentObject = new GameObject("Content", typeof(RectTransform));
        content = contentObject.GetComponent<RectTransform>();
        content.SetParent(viewport, false);
        content.anchorMin = Vector2.zero;
        content.anchorMax = Vector2.one;
        content.pivot = new Vector2(0.5f, 0.5f);
        content.offsetMin = Vector2.zero;
        content.offsetMax = Vector2.zero;
        content.rotation = Quaternion.identity;

        // Created after the content, so it sits above it in sibling order and receives every drag
        // and scroll; map graphics have raycastTarget off.
        var catcherObject = new GameObject("InputCatcher", typeof(RectTransform));
        var catcher = catcherObject.GetComponent<RectTransform>();
        catcher.SetParent(viewport, false);
        catcher.anchorMin = Vector2.zero;
        catcher.anchorMax = Vector2.one;
        catcher.pivot = new Vector2(0.5f, 0.5f);
        catcher.offsetMin = Vector2.zero;
        catcher.offsetMax = Vector2.zero;
        catcher.rotation = Quaternion.identity;

        var catcherImage = catcherObject.AddComponent<Image>();
        catcherImage.color = Color.clear;
        catcherImage.raycastTarget = true;
        var relay = catcherObject.AddComponent<DiaryMapInputRelay>();
        relay.Owner = this;

        // Parented to the viewport rather than the content, so Rebuild's clearing and zooming
        // leave it untouched.
        emptyHint = CreateText("EmptyHint", viewport, Vector2.zero, new Vector2(600f, 80f), LabelPadding, new Color(0.25f, 0.25f, 0.25f, 0.8f));
        emptyHint.alignment = TextAlignmentOptions.Center;
        emptyHint.gameObject.SetActive(false);
        BindLocalized(emptyHint, "diary_map_empty");

        var you = new LocalizedString("UI", "you");
        LocalizedString.ChangeHandler handler = (v) => youLabelText = v;
        you.StringChanged += handler;
        bindings.Add((you, handler));
    }

    private void Rebuild()
    {
        // The old content's own materials (font copies from fontMaterial, dash materials) go with it.
        foreach (var text in content.GetComponentsInChildren<TMP_Text>(true)) Destroy(text.fontMaterial);
        // Dash materials are destroyed and the list cleared so it holds only the materials of the
        // new build.
        foreach (var dash in dashMaterials) Destroy(dash);
        dashMaterials.Clear();
        // Destroy is deferred to the end of the frame; the loop queues every child of the content
        // for removal.
        for (int i = content.childCount - 1; i >= 0; i--)
            Destroy(content.GetChild(i).gameObject);

        // A missing manager or map yields empty lists, which shows the hint and draws nothing.
        var roles = RENRIRENManager.Instance?.CurrentMap?.Roles ?? new List<Role>();
        var flows = RENRIRENManager.Instance?.CurrentMap?.Flows ?? new List<Flow>();

        emptyHint.gameObject.SetActive(roles.Count == 0);
        if (roles.Count == 0) return;

        // Role Ids must be unique; ToDictionary throws on a duplicate key.
        var byId = roles.ToDictionary(r => r.Id, r => new Vector2(r.MapX, r.MapY));

        // Flows first so the nodes render above them.
        foreach (var flow in flows)
        {
            // Flows pointing at a role Id that is not on the map are skipped.
            if (!byId.TryGetValue(flow.FromRoleId, out var from)) continue;
            if (!byId.TryGetValue(flow.ToRoleId, out var to)) continue;
            BuildFlow(content, from, to, flow);
        }

        foreach (var role in roles) BuildNode(content, role);
        FitToContent(roles);
    }

    private void BuildNode(RectTransform parent, Role role)
    {
        // The node's center sits at (MapX, MapY) relative to the content center.
        var node = CreateRect("Node", parent, new Vector2(role.MapX, role.MapY), new Vector2(NodeSize, NodeSize));
        var nodeImage = node.gameObject.AddComponent<Image>();
        nodeImage.color = Color.white;
        nodeImage.raycastTarget = false;

        // Icon fills the node except a border strip.
        var previewObject = new GameObject("Preview", typeof(RectTransform));
        var preview = previewObject.GetComponent<RectTransform>();
        preview.SetParent(node, false);
        preview.anchorMin = Vector2.zero;
        preview.anchorMax = Vector2.one;
        preview.pivot = new Vector2(0.5f, 0.5f);
        // Half the padding on each side: a 100 node gets an 88 by 88 icon with a 6-unit white
        // border.
        preview.offsetMin = new Vector2(PreviewPadding / 2, PreviewPadding / 2);
        preview.offsetMax = new Vector2(-(PreviewPadding / 2), -(PreviewPadding / 2));

        var image = previewObject.AddComponent<RawImage>();
        image.raycastTarget = false;
        image.color = Color.white;
        string displayName;
        // The "you" role gets the person icon tinted black, pre-collab roles the person icon with
        // their own tint, and collab-linked roles a preview texture from the studio.
        if (role.IsYou)
        {
            RawImageUtil.SetTexture(image,
                RawImageUtil.LoadCachedTexture(RawImageUtil.PersonIconResourceName));
            image.color = YouTintColor;
            displayName = youLabelText;
        }
        else if (role.CollabId == Guid.Empty)
        {
            // Pre-collab map: no collab link to resolve, fall back to the static icon.
            RawImageUtil.SetTexture(image,
                RawImageUtil.LoadCachedTexture(RawImageUtil.PersonIconResourceName));
            // An empty or unparsable TintColor leaves the icon white.
            image.color = !string.IsNullOrEmpty(role.TintColor)
                && ColorUtility.TryParseHtmlString(role.TintColor, out var tint)
                   ? tint : Color.white;
            displayName = role.Name;
        }
        else
        {
            var collab = ToolSessionData.Instance?.Collabs
                ?.FirstOrDefault(c => c.Id == role.CollabId);
            RawImageUtil.SetTexture(image, CollabPreviewStudio.GetOrCreate(collab));
            // If no collab in the session has this Id, the role's stored name is shown.
            displayName = collab != null ? collab.Name : role.Name;
        }

        // The name sits 68 above the node center and the description 66 below, both clear of the
        // 50-unit half-height.
        var nameText = CreateText("Name", node, new Vector2(0f, NameTextY),
                                  new Vector2(200f, 50f), NameFontSize, Color.black);
        nameText.alignment = TextAlignmentOptions.Center;
        nameText.raycastTarget = false;
        nameText.text = displayName;

        var roleText = CreateText("Role", node, new Vector2(0f, RoleTextY),
                                  new Vector2(200f, 40f), RoleFontSize, RoleTextColor);
        roleText.alignment = TextAlignmentOptions.Center;
        roleText.raycastTarget = false;
        // Long descriptions shrink from 22 down to 10 to fit the 200-wide box.
        roleText.enableAutoSizing = true;
        roleText.fontSizeMin = 10f;
        roleText.fontSizeMax = RoleFontSize;
        roleText.text = role.Description ?? string.Empty;
        
    }

    private void BuildFlow(RectTransform parent, Vector2 from, Vector2 to, Flow flow)
    {
        var delta = to - from;
        float fullLength = delta.magnitude;
        // Nodes at nearly the same spot give no direction to normalize, so no arrow is drawn.
        if (fullLength < 1f) return;

        // The line starts and ends at the edges of the square nodes, not under them.
        var dir = delta / fullLength;
        // Both ends are pulled in to the square edges: nodes at (0,0) and (300,0) exit at 50 each,
        // leaving a 200-long line from (50,0) to (250,0).
        float exit = NodeExitDistance(dir);
        from += dir * exit;
        to -= dir * exit;
        delta = to - from;

        float length = delta.magnitude;
        // If the remaining gap is shorter than the arrowhead, the flow is dropped entirely.
        if (length < HeadLength) return;

        float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
        var color = flow.IsNew ? NewFlowColor : FlowColor;
        var holder = new GameObject("Flow", typeof(RectTransform));
        var holderRect = holder.GetComponent<RectTransform>();
        holderRect.SetParent(parent, false);
        // The holder's pivot is at its left-middle, placed on the start point and rotated by the
        // flow angle, so its local x axis runs along the flow and children are laid out in
        // lengths.
        holderRect.anchorMin = holderRect.anchorMax = new Vector2(0.5f, 0.5f);
        holderRect.pivot = new Vector2(0f, 0.5f);
        holderRect.anchoredPosition = from;
        holderRect.sizeDelta = new Vector2(length, LineThickness);
        holderRect.localRotation = Quaternion.Euler(0f, 0f, angle);

        var lineStart = CreateFlowSegment(holderRect, "LineStart", color);
        var lineEnd = CreateFlowSegment(holderRect, "LineEnd", color);


        var headObject = new GameObject("Head", typeof(RectTransform));
        var headRect = headObject.GetComponent<RectTransform>();
        headRect.SetParent(holderRect, false);
        // Anchored and pivoted at the holder's right end, so the head finishes exactly at the
        // trimmed end point.
        headRect.anchorMin = headRect.anchorMax = new Vector2(1f, 0.5f);
        headRect.pivot = new Vector2(1f, 0.5f);
        headRect.sizeDelta = new Vector2(HeadLength, HeadLength * 0.8f);
        headRect.anchoredPosition = Vector2.zero;
        Graphic head = headObject.AddComponent<UITriangle>();
        head.color = color;
        head.raycastTarget = false;

        TextMeshProUGUI label = null;
        float labelWidth = 0f;
        if (!string.IsNullOrWhiteSpace(flow.Label))
        {
            label = CreateFlowLabel(holderRect, flow.Label.Trim(), color);
            // The preferred text width decides how large a gap LayoutFlowLine cuts into the line.
            var size = label.GetPreferredValues(label.text);
            labelWidth = size.x;
            label.rectTransform.sizeDelta = size;
        }

        // Flows that are not tangible are drawn dashed.
        LayoutFlowLine(lineStart, lineEnd, label, labelWidth, length, angle, !flow.IsTangible);
    }

    private static Image CreateFlowSegment(RectTransform root, string name, Color color)
    {
        var segmentObject = new GameObject(name, typeof(RectTransform));
        var segment = segmentObject.GetComponent<RectTransform>();
        segment.SetParent(root, false);
        // Segments grow rightward from their left edge; LayoutFlowLine sets their position and
        // length.
        segment.anchorMin = segment.anchorMax = new Vector2(0f, 0.5f);
        segment.pivot = new Vector2(0f, 0.5f);
        segment.sizeDelta = new Vector2(0f, LineThickness);

        var image = segmentObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    private TextMeshProUGUI CreateFlowLabel(RectTransform root, string text, Color color)
    {
        var labelObject = new GameObject("Label", typeof(RectTransform));
        var labelRect = labelObject.GetComponent<RectTransform>();
        labelRect.SetParent(root, false);
        labelRect.anchorMin = labelRect.anchorMax = new Vector2(0f, 0.5f);
        labelRect.pivot = new Vector2(0.5f, 0.5f);

        var label = labelObject.AddComponent<TextMeshProUGUI>();
        label.fontSize = 14f;
        label.color = color;
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.raycastTarget = false;
        // Reading fontMaterial gives this label its own material instance, which Rebuild destroys
        // with the old content.
        label.fontMaterial.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
        label.text = text;
        return label;
    }

    private void LayoutFlowLine(Image lineStart, Image lineEnd, TextMeshProUGUI label,
        float labelWidth, float length, float angle, bool dashed)
    {
        var startRect = lineStart.transform as RectTransform;
        var endRect = lineEnd.transform as RectTransform;
        // The gap is the label width plus 24 units of breathing room; no label means no gap.
        float gap = labelWidth > 0f ? labelWidth + LabelPadding : 0f;

        // Too short for a labelled gap: fall back to a single unbroken segment (tiny
        // non-negative leftover halves rather than negative sizes).
        if (gap <= 0f || length - gap < MinSegmentLength * 2f)
        {
            // Fallback case: the whole length goes to one segment, the second segment and any
            // label are hidden.
            startRect.anchoredPosition = Vector2.zero;
            startRect.sizeDelta = new Vector2(length, LineThickness);
            lineEnd.gameObject.SetActive(false);
            if (label != null) label.gameObject.SetActive(false);
            ApplyDash(lineStart, dashed, length);
            return;
        }

        // Example: length 200 and a 60-wide label give gap 84, mid 100, segA 58, segBStart 142 and
        // segB 58.
        float mid = length * 0.5f;
        float segA = mid - gap * 0.5f;
        float segBStart = mid + gap * 0.5f;
        float segB = length - segBStart;

        startRect.anchoredPosition = Vector2.zero;
        startRect.sizeDelta = new Vector2(segA, LineThickness);
        lineEnd.gameObject.SetActive(true);
        endRect.anchoredPosition = new Vector2(segBStart, 0f);
        endRect.sizeDelta = new Vector2(segB, LineThickness);

        var labelRect = label.rectTransform;
        labelRect.anchoredPosition = new Vector2(mid, 0f);
        // Atan2 yields angles in (-180, 180]; for lines pointing left the label is turned 180
        // degrees so its text stays upright.
        bool leftToRight = angle <= 90f && angle >= -90f;
        labelRect.localRotation = leftToRight
            ? Quaternion.identity
            : Quaternion.Euler(0f, 0f, 180f);

        ApplyDash(lineStart, dashed, segA);
        ApplyDash(lineEnd, dashed, segB);
    }

    private void ApplyDash(Image line, bool dashed, float segmentLength)
    {
        if (!dashed) return;
        if (dashShader == null) dashShader = Resources.Load<Shader>("shaders/DashedLineShader");
        if (dashShader == null) return;
        var mat = new Material(dashShader);
        mat.SetColor("_MainColor", Color.white);
        // One dash per 16 units, rounded, at least one: a 58-long segment gets round(3.625) = 4
        // dashes.
        mat.SetFloat("_DashCount", Mathf.Max(1f, Mathf.Round(segmentLength / DashPeriod)));
        line.material = mat;
        dashMaterials.Add(mat);
    }

    /// <summary>Local-space distance from a node center (at the content origin) to its
    /// bounding-box/icon-square edge along the given unit direction — perimeter of the square
    /// normalized by the dominant axis.</summary>
    private static float NodeExitDistance(Vector2 dir)
    {
        // The dominant axis reaches the edge first: for a 45-degree direction dom is about 0.707,
        // giving about 70.7, the distance to the corner; straight along an axis it is 50.
        float dom = Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y));
        return dom > 0.0001f ? (NodeSize / 2f) / dom : NodeSize / 2f;
    }

    private void FitToContent(List<Role> roles)
    {
        // Rebuild returns early on an empty role list, so Min and Max always have elements here.
        float minX = roles.Min(r => r.MapX), maxX = roles.Max(r => r.MapX);
        float minY = roles.Min(r => r.MapY), maxY = roles.Max(r => r.MapY);

        var center = new Vector2((minX + maxX) * 0.5f, (minY + maxY) * 0.5f);
        // The span is at least 1 so a single node or a straight row does not divide by zero;
        // padding of 150 is added on both sides.
        float width = Mathf.Max(maxX - minX, 1f) + 2 * FitPadding;
        float height = Mathf.Max(maxY - minY, 1f) + 2 * FitPadding;

        var vp = viewport.rect;
        float zoomX = vp.width / width;
        float zoomY = vp.height / height;
        // Example: a 1000 by 800 viewport with roles spanning 400 by 200 gives zooms 1000/700 ≈
        // 1.43 and 800/500 = 1.6; the smaller times 0.8 is about 1.14.
        float zoom = Mathf.Clamp(Mathf.Min(zoomX, zoomY) * InitialFitZoomFactor, MinZoom, MaxZoom);

        content.localScale = new Vector3(zoom, zoom, 1f);
        // Content pivots at its center, so shifting by the scaled map center brings that center to
        // the middle of the viewport.
        content.anchoredPosition = -center * zoom;
    }

    public void HandleDrag(PointerEventData eventData)
    {
        if (content == null) return;
        // Both the current and previous pointer positions go into viewport local space, so the pan
        // matches pointer movement regardless of canvas scaling; a failed conversion cancels the
        // step.
        if (!TryGetLocalPoint(eventData.position, out var point)) return;
        if (!TryGetLocalPoint(eventData.position - eventData.delta, out var previousPoint)) return;
        content.anchoredPosition += point - previousPoint;
    }

    private bool TryGetLocalPoint(Vector2 screenPosition, out Vector2 localPoint) =>
        RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, screenPosition, EventCamera, out localPoint);

    public void HandleScroll(PointerEventData eventData)
    {
        if (content == null) return;
        float current = content.localScale.x;
        // Each scroll unit changes zoom by 0.05, kept within the zoom bounds.
        float next = Mathf.Clamp(current + eventData.scrollDelta.y * ZoomSpeed, MinZoom, MaxZoom);
        // At a bound the clamp returns the same value, and nothing moves.
        if (Mathf.Approximately(current, next)) return;

        // The pointer's content-local point is taken before rescaling; shifting by point times the
        // zoom change keeps it under the cursor, e.g. point (100,0) from zoom 1 to 1.05 moves
        // content by (-5,0).
        RectTransformUtility.ScreenPointToLocalPointInRectangle(content, eventData.position, EventCamera, out var point);
        content.localScale = new Vector3(next, next, 1f);
        content.anchoredPosition -= point * (next - current);
    }

    /// <summary>
    /// Center anchors and pivot make anchoredPosition an offset from the parent's center.
    /// </summary>
    private static RectTransform CreateRect(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size)
    {
        var obj = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)obj.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;
        return rect;
    }

    private static TextMeshProUGUI CreateText(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size, float fontSize, Color color)
    {
        var rect = CreateRect(name, parent, anchoredPosition, size);
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        text.fontMaterial.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
        return text;
    }

    private void BindLocalized(TMP_Text target, string key)
    {
        var entry = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = (value) =>
        {
            // The check skips updates after the target text object has been destroyed.
            if (target != null) target.text = value;
        };
        entry.StringChanged += handler;
        bindings.Add((entry, handler));
    }

    private void OnDestroy()
    {
        // Removes each handler added by EnsureBuilt and BindLocalized.
        foreach (var (str, handler) in bindings) str.StringChanged -= handler;
        bindings.Clear();
    }
}

/// <summary>
/// Sits on the transparent input catcher and forwards drag and scroll to its owner, set in
/// EnsureBuilt.
/// </summary>
public class DiaryMapInputRelay : MonoBehaviour, IBeginDragHandler, IDragHandler, IScrollHandler
{
    public DiaryMapView Owner;

    public void OnBeginDrag(PointerEventData eventData)
    {
    }

    public void OnDrag(PointerEventData eventData) => Owner?.HandleDrag(eventData);

    public void OnScroll(PointerEventData eventData) => Owner?.HandleScroll(eventData);
}

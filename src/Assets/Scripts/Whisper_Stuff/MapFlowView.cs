using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Dashed flow arrow rendered through Image/UITriangle instead of LineRenderer
/// so it shares Unity UI sorting with nodes, panel, and minimap (UI renders later,
/// on top). The flow spans origin-node-edge -> target-node-edge.
/// </summary>
public class MapFlowView : MonoBehaviour, IPointerClickHandler
{
    private const float LabelFontSize = 20f;
    private const float LabelPadding = 24f;
    private const float MinSegmentLength = 8f;
    private const float DashPeriod = 16f;

    private RectTransform rectTransform;
    private Image lineStart;
    private Image lineEnd;
    private UITriangle head;
    private TextMeshProUGUI label;

    private MapController map;
    private Guid flowId;
    private Guid fromRoleId;
    private Guid toRoleId;
    private bool isPreview;

    private Color baseColor;
    private Color youFlowColor;
    /// <summary>Analyze on, this flow points at you, questioning not finished yet.</summary>
    private Color youFlowIncompleteColor;
    private Color newFlowColor;
    private bool isNew;
    private bool pointsToYou;

    private bool startsFromYou;

    private float thickness;
    private float headLength;
    private float labelWidth;

    /// <summary>Dashed flows (Flow.IsTangible == false) render through this material.</summary>
    private Material dashMaterialStart;
    private Material dashMaterialEnd;
    private static Shader dashShader;

    private float laneOffset;

    public Guid FlowId => flowId;
    public Guid FromRoleId => fromRoleId;
    public Guid ToRoleId => toRoleId;

    public static MapFlowView Create(
        RectTransform parent,
        Color color,
        Color youColor,
        Color youIncompleteColor,
        Color newColor,
        float thickness,
        float headLength)
    {
        var go = new GameObject("Flow", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0f, 0.5f);

        var view = go.AddComponent<MapFlowView>();
        view.rectTransform = rt;
        view.baseColor = color;
        view.youFlowColor = youColor;
        view.youFlowIncompleteColor = youIncompleteColor;
        view.newFlowColor = newColor;
        view.thickness = thickness;
        view.headLength = headLength;

        view.lineStart = view.CreateLineSegment("LineStart");
        view.lineEnd = view.CreateLineSegment("LineEnd");
        view.head = view.CreateHead();
        view.label = view.CreateLabel();

        // Lets the analysis modes recolor this flow when the view mode changes.
        RENRIRENViewController.ModeChanged += view.ApplyViewMode;

        return view;
    }

    private Image CreateLineSegment(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(rectTransform, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(0f, 0.5f);
        rt.sizeDelta = new Vector2(0f, thickness);

        var img = go.AddComponent<Image>();
        img.color = baseColor;
        img.raycastTarget = false;
        return img;
    }

    private UITriangle CreateHead()
    {
        var go = new GameObject("Head", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(rectTransform, false);
        // Anchor and pivot on the right edge keep the tip exactly at the flow's end point.
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
        rt.pivot = new Vector2(1f, 0.5f);
        rt.sizeDelta = new Vector2(headLength, headLength * 0.8f);
        rt.anchoredPosition = Vector2.zero;

        var img = go.AddComponent<UITriangle>();
        img.color = baseColor;
        img.raycastTarget = false;
        return img;
    }

    private TextMeshProUGUI CreateLabel()
    {
        var go = new GameObject("Label", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(rectTransform, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);

        var text = go.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = LabelFontSize;
        text.color = baseColor;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        text.enabled = false;
        return text;
    }

    /// <summary>Binds this view as a non-interactive creation preview from a source node.</summary>
    public void BindPreview(Guid sourceRoleId, MapController controller)
    {
        map = controller;
        fromRoleId = sourceRoleId;
        isPreview = true;
    }

    public void BindFlow(Flow flow, MapController controller)
    {
        map = controller;
        flowId = flow.Id;
        fromRoleId = flow.FromRoleId;
        toRoleId = flow.ToRoleId;
        isPreview = false;
        SetLabel(flow.Label);
        SetDashed(!flow.IsTangible);
        isNew = flow.IsNew;
        // Only bound flows catch raycasts, so a preview never swallows clicks meant for nodes.
        lineStart.raycastTarget = true;
        lineEnd.raycastTarget = true;
        head.raycastTarget = true;
        label.raycastTarget = true;

        // Cached once per flow so ApplyViewMode can stay cheap.
        pointsToYou = toRoleId == (RENRIRENManager.Instance?.YouRoleId ?? Guid.Empty);
        startsFromYou = fromRoleId == (RENRIRENManager.Instance?.YouRoleId ?? Guid.Empty);

        // Pick the initial color for the current mode right away.
        ApplyViewMode(RENRIRENViewController.Mode);
    }

    private void ApplyViewMode(RENRIRENViewMode mode)
    {
        Color color;
        // isNew takes precedence over both analysis schemes.
        if (isNew)
        {
            // Own-color exception: new flows always stand out (both -your or not-your scheme)
            color = newFlowColor;
        }
        else if (pointsToYou && mode == RENRIRENViewMode.ImpactAnalysis)
        {
            // your-flow scheme: incomplete color until the impact questions are complete
            color = ImpactQuestionData.Load().IsComplete(flowId) ? youFlowColor : youFlowIncompleteColor;
        }
        else if (startsFromYou && mode == RENRIRENViewMode.InnovationAnalysis)
        {
            // Innovation scheme on your outgoing flows: incomplete color until
            // the innovation questions are complete
            color = InnovationQuestionData.Load().IsComplete(flowId) ? youFlowColor : youFlowIncompleteColor;
        }
        else
        {
            color = baseColor;
        }

        if (lineStart != null) lineStart.color = color;
        if (lineEnd != null) lineEnd.color = color;
        if (head != null) head.color = color;
        if (label != null) label.color = color;
    }

    public void SetLabel(string value)
    {
        if (label == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            // A zero width means LayoutLineAndLabel never cuts a gap and SetVisible never shows
            // the label.
            labelWidth = 0f;
            label.text = string.Empty;
            label.enabled = false;
            return;
        }

        // Width is measured on the trimmed text, which is also what gets shown. SetLabel then
        // decides whether a gap is cut.
        label.text = value.Trim();
        Vector2 preferred = label.GetPreferredValues(label.text);
        labelWidth = preferred.x;
        ((RectTransform)label.transform).sizeDelta = preferred;
    }

    /// <summary>
    /// Strokes-only flows render dashed via the DashedLineShader so they convey
    /// that they are intangible. When the shader is missing the lines stay solid.
    /// </summary>
    private void SetDashed(bool dashed)
    {
        if (!dashed)
        {
            lineStart.material = null;
            lineEnd.material = null;
            DestroyDashMaterials();
            return;
        }

        // The shader is cached statically for all views. A failed load is retried on the next
        // dashed flow.
        if (dashShader == null)
        {
            dashShader = Resources.Load<Shader>("shaders/DashedLineShader");
        }

        if (dashShader == null)
        {
            Debug.LogWarning("[Map] DashedLineShader nicht in Resources/shaders gefunden – Flow bleibt durchgezogen.");
            return;
        }

        // Each segment gets its own material because _DashCount differs per segment length.
        dashMaterialStart = new Material(dashShader);
        dashMaterialEnd = new Material(dashShader);
        dashMaterialStart.SetColor("_MainColor", Color.white);
        dashMaterialEnd.SetColor("_MainColor", Color.white);
        lineStart.material = dashMaterialStart;
        lineEnd.material = dashMaterialEnd;
    }

    private void DestroyDashMaterials()
    {
        if (dashMaterialStart != null) Destroy(dashMaterialStart);
        if (dashMaterialEnd != null) Destroy(dashMaterialEnd);
        dashMaterialStart = null;
        dashMaterialEnd = null;
    }

    private void OnDestroy()
    {
        // This matches the subscription in Create. Dash materials are per-instance and must be
        // destroyed explicitly.
        RENRIRENViewController.ModeChanged -= ApplyViewMode;
        DestroyDashMaterials();
    }

    public void SetLaneOffset(float offset)
    {
        laneOffset = offset;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (isPreview || map == null) return;
        if (eventData.button != PointerEventData.InputButton.Left) return;

        // In impact mode every click ends here, so renaming and removing are unreachable.
        if (RENRIRENViewController.Mode == RENRIRENViewMode.ImpactAnalysis)
        {
            if (pointsToYou && eventData.clickCount == 1)
            {
                ImpactFlowPrompt.Show(flowId);
            }
            return;
        }

        if (RENRIRENViewController.Mode == RENRIRENViewMode.InnovationAnalysis)
        {
            // Innovation analysis only questions existing flows YOU start.
            if (isNew || !startsFromYou || eventData.clickCount != 1) return;

            bool creationAsked = RENRIRENTutorialFlowController.Instance != null
                                 && RENRIRENTutorialFlowController.Instance.NeedsNewFlowCreationFollowUp(flowId);
            InnovationFlowPrompt.Show(
                flowId,
                null,
                creationAsked ? NewFlowCreationQuestionSource.Instance : null);
            return;
        }

        if (!RENRIRENViewController.MapEditingAllowed) return;

        // Rename and remove need a double click. Single clicks are reserved for the analysis
        // prompts.
        if (eventData.clickCount != 2) return;

        MapFlowRenamePrompt.Show(
            label != null ? label.text : string.Empty,
            newLabel => map.ApplyFlowRename(flowId, newLabel),
            () => map.RemoveFlowView(flowId),
            null);
    }

    /// <summary>
    /// Positions are recomputed every frame from the current node screen positions,
    /// so flows stay glued to their nodes during drags and panel interactions.
    /// </summary>
    private void LateUpdate()
    {
        if (map == null) return;

        // Cheap enough to run every frame: the ModeChanged subscription alone
        // misses answers committed while a mode is active.
        if (pointsToYou || startsFromYou)
        {
            ApplyViewMode(RENRIRENViewController.Mode);
        }

        Vector2? fromOpt = map.GetNodeMapPosition(fromRoleId);
        if (fromOpt == null)
        {
            SetVisible(false);
            return;
        }

        Vector2 from = fromOpt.Value;
        Vector2 to;
        IReadOnlyList<Rect> toRects = null;
        // A preview has no target node, so it ends exactly at the cursor with no edge trimming.
        if (isPreview)
        {
            to = map.ScreenToMapPosition(Input.mousePosition);
        }
        else
        {
            Vector2? toOpt = map.GetNodeMapPosition(toRoleId);
            if (toOpt == null)
            {
                SetVisible(false);
                return;
            }

            to = toOpt.Value;
            toRects = map.GetNodeLocalAttachRects(toRoleId);
        }

        Vector2 d = to - from;
        // Below this (length 0.01) normalizing is unstable, and the endpoints coincide anyway.
        if (d.sqrMagnitude < 0.0001f)
        {
            SetVisible(false);
            return;
        }

        Vector2 dir = d.normalized;

        // Start/end at the card edge along the move direction,
        // so lines reach the actual rectangular border.
        IReadOnlyList<Rect> fromRects = map.GetNodeLocalAttachRects(fromRoleId);
        // The edge is found from both ends with opposite directions. The target uses -dir because
        // its ray runs back toward the source.
        Vector2 start = fromRects != null
            ? from + dir * RayExitDistanceFromRects(fromRects, dir)
            : from;
        Vector2 end = toRects != null
            ? to - dir * RayExitDistanceFromRects(toRects, -dir)
            : to;

        if (!isPreview && laneOffset != 0f)
        {
            // Perpendicular offset, sign depending on direction, so two
            // opposite-direction flows of the same pair get separated lanes
            // instead of overlapping exactly.
            Vector2 perp = new Vector2(-dir.y, dir.x);
            // Flipping by id order makes perp point to the same side of the pair's line whichever
            // way the flow runs. This happens because dir already flips with the direction. The
            // lane a flow takes therefore comes from the sign and size of laneOffset alone.
            if (fromRoleId.CompareTo(toRoleId) > 0) perp = -perp;

            Vector2 offset = perp * laneOffset;
            start += offset;
            end += offset;
        }

        SetEndpoints(start, end);
    }

    /// <summary>Largest exit distance along dir across all attach rects.</summary>
    private static float RayExitDistanceFromRects(IReadOnlyList<Rect> rects, Vector2 dir)
    {
        // Starting at 0 means that when no rect is hit, the endpoint stays on the node position
        // itself.
        float best = 0f;
        for (int i = 0; i < rects.Count; i++)
        {
            if (TryRayRectExit(rects[i], dir, out float t) && t > best)
            {
                best = t;
            }
        }

        return best;
    }

    /// <summary>Ray exit from origin O into axis-aligned rect (same space as node anchoredPosition).</summary>
    private static bool TryRayRectExit(Rect rect, Vector2 dir, out float tExit)
    {
        // Slab intersection: each axis narrows [tmin, tmax]. tmax is where the ray leaves the
        // rect.
        float tmin = float.NegativeInfinity;
        float tmax = float.PositiveInfinity;

        // A negative tmax means the rect lies wholly behind the ray, so there is no exit to
        // report.
        if (!ClipSlab(rect.xMin, rect.xMax, dir.x, ref tmin, ref tmax)
            || !ClipSlab(rect.yMin, rect.yMax, dir.y, ref tmin, ref tmax)
            || tmin > tmax || tmax < 0f)
        {
            tExit = 0f;
            return false;
        }

        tExit = tmax;
        return true;
    }

    /// <summary>
    /// Rects are in node-local space, so the ray always starts at 0. When the direction is parallel
    /// to this slab, the ray stays inside only if 0 lies within [min, max]. Otherwise the slab is
    /// not hit at all.
    /// </summary>
    private static bool ClipSlab(float min, float max, float d, ref float tmin, ref float tmax)
    {
        if (Mathf.Abs(d) < 1e-6f)
        {
            return 0f >= min && 0f <= max;
        }

        // For example, min -50, max 50 and d -0.5 give t1 100 and t2 -100. After the swap the
        // entry is -100 and the exit is 100.
        float t1 = min / d;
        float t2 = max / d;
        if (t1 > t2)
        {
            float u = t1;
            t1 = t2;
            t2 = u;
        }

        tmin = Mathf.Max(tmin, t1);
        tmax = Mathf.Min(tmax, t2);
        return true;
    }

    private void SetEndpoints(Vector2 from, Vector2 to)
    {
        Vector2 d = to - from;
        float length = d.magnitude;

        // The flow hides when too short for the head, which would otherwise overlap the source
        // node.
        if (length < headLength)
        {
            SetVisible(false);
            return;
        }

        // This enables every part. LayoutLineAndLabel then turns lineEnd and the label back off
        // when the label does not fit.
        SetVisible(true);

        float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        // The pivot is at the left-middle, so this places the flow's start and rotation pivots
        // about it.
        rectTransform.anchoredPosition = from;
        rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
        rectTransform.sizeDelta = new Vector2(length, thickness);

        LayoutLineAndLabel(length, angle);
    }

    /// <summary>
    /// The label is a gap cut into the stroke (not an opaque background box):
    /// the line is split into two segments and the label sits on the cut, readable,
    /// not inverted (a flow pointing left is rotated back by half a turn). Labels
    /// too wide for a visible stroke next to them keep the plain unbroken line.
    /// </summary>
    private void LayoutLineAndLabel(float length, float angle)
    {
        // lineLength is the drawn stroke length; headLength is the full triangle
        // width plus a small tip gap.
        float lineLength = Mathf.Max(length - (headLength - 1f), 0f);

        // Padding around the solid text so dashes don't sit under the letters.
        float gapWidth = labelWidth > 0f ? labelWidth + LabelPadding : 0f;
        bool fits = gapWidth > 0f && lineLength - gapWidth >= DashPeriod;

        var startRT = (RectTransform)lineStart.transform;
        var endRT = (RectTransform)lineEnd.transform;

        if (!fits)
        {
            startRT.anchoredPosition = Vector2.zero;
            startRT.sizeDelta = new Vector2(lineLength, thickness);
            lineEnd.enabled = false;
            if (label != null) label.enabled = false;
            UpdateDashCount(dashMaterialStart, lineLength);
            return;
        }

        // With the numbers above, gapStart is 12.5, gapEnd is 76.5 and restLength is 12.5.
        float gapCenter = lineLength * 0.5f;
        float gapStart = gapCenter - gapWidth * 0.5f;
        float gapEnd = gapCenter + gapWidth * 0.5f;
        float restLength = lineLength - gapEnd;

        startRT.anchoredPosition = Vector2.zero;
        startRT.sizeDelta = new Vector2(gapStart, thickness);
        lineEnd.enabled = true;

        endRT.anchoredPosition = new Vector2(gapEnd, 0f);
        endRT.sizeDelta = new Vector2(restLength, thickness);

        // label is non-null here because fits needs labelWidth > 0, which SetLabel only sets when
        // the label exists.
        label.enabled = true;
        var labelRT = (RectTransform)label.transform;
        labelRT.anchoredPosition = new Vector2(gapCenter, 0f);
        // Atan2 gives angles in (-180, 180], so this covers every leftward direction.
        bool upsideDown = angle > 90f || angle < -90f;
        labelRT.localRotation = upsideDown ? Quaternion.Euler(0f, 0f, 180f) : Quaternion.identity;

        UpdateDashCount(dashMaterialStart, gapStart);
        UpdateDashCount(dashMaterialEnd, restLength);
    }

    /// <summary>Same dash period (world px) regardless of how long the flow is.</summary>
    private static void UpdateDashCount(Material material, float segmentLength)
    {
        if (material == null) return;
        // Rounding keeps dashes near 16px long. For example, 89 / 16 = 5.56 rounds to 6 dashes. At
        // least 1 is used so short segments still draw.
        material.SetFloat("_DashCount", Mathf.Max(1f, Mathf.Round(segmentLength / DashPeriod)));
    }

    private void SetVisible(bool visible)
    {
        if (lineStart != null) lineStart.enabled = visible;
        if (lineEnd != null) lineEnd.enabled = visible;
        if (head != null) head.enabled = visible;
        // A label with no text stays hidden even when the flow is visible.
        if (label != null) label.enabled = visible && labelWidth > 0f;
    }
}

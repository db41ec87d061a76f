/*
 * One shared tooltip, created on first use and moved onto the root canvas of the hovered entry. It
 * is MaxWidth wide with wrapped text, and its height fits that text. Show records the entry as
 * owner and places the tooltip 12 units to the right of the entry, or to its left when the right
 * side lacks room. Hide acts only for the current owner or for a null entry.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ExchangeReasonTooltip : MonoBehaviour
{
    /// <summary>
    /// The width is fixed, and the same value decides in PlaceNextTo whether the right side has
    /// room.
    /// </summary>
    private const float MaxWidth = 340f;
    private const float Padding = 12f;
    private const float GapToEntry = 12f;
    private const float FontSize = 15f;
    private static readonly Color BackgroundColor = new Color(0.13f, 0.15f, 0.19f, 0.96f);
    private static readonly Color InkColor = new Color(0.97f, 0.98f, 1f);

    private static ExchangeReasonTooltip instance;
    private RectTransform rectTransform;
    private TextMeshProUGUI label;
    private RectTransform owner;

    public static void Show(RectTransform entry, string text)
    {
        if (entry == null || string.IsNullOrWhiteSpace(text)) return;
        var canvas = entry.GetComponentInParent<Canvas>();
        if (canvas == null) return;

        if (instance == null) instance = Create();
        var canvasRect = (RectTransform)canvas.rootCanvas.transform;
        // Reparenting to the root canvas puts the position in root canvas space, and
        // SetAsLastSibling then draws the tooltip after the root's other children.
        if (instance.rectTransform.parent != canvasRect)
            instance.rectTransform.SetParent(canvasRect, false);

        instance.owner = entry;
        instance.label.text = text;
        instance.gameObject.SetActive(true);
        instance.rectTransform.SetAsLastSibling();
        instance.PlaceNextTo(entry, canvasRect);
    }

    /// <param name="entry">Передавайте владельца тултипа. После выхода курсора из строки
    /// Unity может вызвать PointerExit и PointerEnter соседней строки в любом порядке.</param>
    public static void Hide(RectTransform entry)
    {
        if (instance == null) return;
        // A stale exit from the previous row cannot hide a tooltip that was just shown for the
        // next row; a null entry hides it unconditionally, which HideAll relies on.
        if (entry != null && instance.owner != entry) return;
        instance.owner = null;
        instance.gameObject.SetActive(false);
    }

    public static void HideAll()
    {
        Hide(null);
    }

    private static ExchangeReasonTooltip Create()
    {
        var tooltipObject = new GameObject("ExchangeReasonTooltip", typeof(RectTransform));
        var rect = (RectTransform)tooltipObject.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);

        var background = tooltipObject.AddComponent<Image>();
        background.sprite = UISprites.RoundedRect;
        background.type = Image.Type.Sliced;
        background.color = BackgroundColor;
        background.raycastTarget = false;

        var layout = tooltipObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset((int)Padding, (int)Padding, (int)Padding, (int)Padding);
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        var fitter = tooltipObject.AddComponent<ContentSizeFitter>();
        // The horizontal size is left unconstrained so the width stays at MaxWidth, while the
        // height follows the preferred height of the wrapped text.
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var labelObject = new GameObject("Text", typeof(RectTransform));
        labelObject.transform.SetParent(rect, false);
        var text = labelObject.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = FontSize;
        text.color = InkColor;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.raycastTarget = false;

        var tooltip = tooltipObject.AddComponent<ExchangeReasonTooltip>();
        tooltip.rectTransform = rect;
        tooltip.label = text;
        // The height starts at 0 and the fitter sets it from the text.
        rect.sizeDelta = new Vector2(MaxWidth, 0f);
        return tooltip;
    }

    private void PlaceNextTo(RectTransform entry, RectTransform canvasRect)
    {
        // The layout is rebuilt now, so the height matches the new text before the tooltip is
        // shown this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
        var entryRect = entry.rect;
        var rightPoint = entry.TransformPoint(new Vector3(entryRect.xMax, entryRect.center.y, 0f));
        // Converts the midpoint of the entry's right edge into the root canvas's local space.
        var localRight = canvasRect.InverseTransformPoint(rightPoint);
        // Example: with the canvas xMax at 960 and the entry's right edge at 700, 700 + 12 + 340 =
        // 1052 does not fit, so the tooltip goes on the left; with the edge at 500, 852 fits on
        // the right.
        if (localRight.x + GapToEntry + MaxWidth <= canvasRect.rect.xMax)
        {
            rectTransform.pivot = new Vector2(0f, 0.5f);
            rectTransform.anchoredPosition = new Vector2(localRight.x + GapToEntry, localRight.y);
            return;
        }

        var leftPoint = entry.TransformPoint(new Vector3(entryRect.xMin, entryRect.center.y, 0f));
        var localLeft = canvasRect.InverseTransformPoint(leftPoint);
        // A right-middle pivot makes the tooltip's right edge sit 12 units left of the entry's
        // left edge.
        rectTransform.pivot = new Vector2(1f, 0.5f);
        rectTransform.anchoredPosition = new Vector2(localLeft.x - GapToEntry, localLeft.y);
    }

    private void OnDestroy()
    {
        // Clearing the static reference makes the next Show create a new tooltip.
        if (instance == this) instance = null;
    }
}

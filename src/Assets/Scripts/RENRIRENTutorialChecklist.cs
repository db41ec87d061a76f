/*
 * Builds a checklist panel pinned near its parent's top-right corner, with one localized text row
 * per item and a checkbox that the user can tick only once to run that item's callback. Create
 * makes the panel object with a vertical layout and a height fitter, then attaches this component.
 * SetItems then replaces every row, and hides the panel when there are no items. Each row's text
 * follows a LocalizedString from the "UI" table. The handlers are kept in bindings so that Clear,
 * Close and OnDestroy can unsubscribe them before the rows go away.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

public class RENRIRENTutorialChecklist : MonoBehaviour
{
    private const float Padding = 14f;
    private const float RowSpacing = 10f;
    private const float GapBelowLegend = 10f;
    private const float BoxSize = 22f;
    private const float BoxTextGap = 10f;
    private const float FontSize = 14f;

    private static readonly Color PanelColor = new Color(0.91f, 0.92f, 0.94f, 0.96f);
    private static readonly Color BoxColor = new Color(1f, 1f, 1f, 1f);
    private static readonly Color CheckColor = new Color(0.16f, 0.62f, 0.32f);
    private static readonly Color InkColor = new Color(0.13f, 0.15f, 0.19f);

    /// <summary>
    /// A Done item is shown ticked and locked. OnChecked runs at most once, when the user ticks an
    /// item that is still open.
    /// </summary>
    public readonly struct Item
    {
        public readonly string LocalizationKey;
        public readonly bool Done;
        public readonly Action OnChecked;

        public Item(string localizationKey, bool done, Action onChecked = null)
        {
            LocalizationKey = localizationKey;
            Done = done;
            OnChecked = onChecked;
        }
    }

    /// <summary>
    /// Stores each LocalizedString with its exact handler delegate, because removing a handler
    /// needs that same instance.
    /// </summary>
    private readonly List<(LocalizedString str, LocalizedString.ChangeHandler handler)> bindings = new();

    /// <summary>
    /// Anchor and pivot both sit at the parent's top-right, so (-14, -277) places the panel's
    /// corner 14 units left of that corner and 277 below it. Width is fixed at 260, and the height
    /// starts at 0 until the ContentSizeFitter sets it to the layout's preferred height.
    /// </summary>
    public static RENRIRENTutorialChecklist Create(RectTransform parent)
    {
        var go = new GameObject("RENRIRENTutorialChecklist", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(1f, 1f);
        rt.anchoredPosition = new Vector2(-Padding, -277f);
        rt.sizeDelta = new Vector2(260f, 0f);

        var panel = go.AddComponent<Image>();
        panel.sprite = UISprites.RoundedRect;
        panel.type = Image.Type.Sliced;
        panel.color = PanelColor;
        panel.raycastTarget = false;

        var layout = go.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset((int)Padding, (int)Padding, (int)Padding, (int)Padding);
        layout.spacing = RowSpacing;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        // Rows keep their own preferred height instead of being stretched to share the panel's
        // height.
        layout.childForceExpandHeight = false;

        var fitter = go.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        return go.AddComponent<RENRIRENTutorialChecklist>();
    }

    /// <summary>
    /// Clears first, so repeated calls replace the rows rather than append to them. A null or empty
    /// list deactivates the whole panel.
    /// </summary>
    public void SetItems(IList<Item> items)
    {
        Clear();
        if (items == null || items.Count == 0)
        {
            gameObject.SetActive(false);
            return;
        }

        gameObject.SetActive(true);
        foreach (var it in items)
            CreateRow(it);
    }

    public void Close()
    {
        // Unity's overloaded equality makes this true once the component is destroyed, so a second
        // Close does nothing.
        if (this == null)
            return;
        Clear();
        Destroy(gameObject);
    }

    /// <summary>
    /// The row object carries the text and the Toggle together, and the box is its child at the
    /// top-left. A text left margin of 22 + 10 = 32 keeps the text clear of the box. A minHeight of
    /// 22 keeps the box inside a one-line row.
    /// </summary>
    private void CreateRow(Item item)
    {
        var go = new GameObject("Row", typeof(RectTransform));
        go.transform.SetParent(transform, false);

        var text = go.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = FontSize;
        text.color = InkColor;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.margin = new Vector4(BoxSize + BoxTextGap, 0f, 0f, 0f);
        text.raycastTarget = true;

        BindLocalized(text, item.LocalizationKey);

        var rowLayout = go.AddComponent<LayoutElement>();
        rowLayout.minHeight = BoxSize;

        var boxGo = new GameObject("Box", typeof(RectTransform));
        var boxRt = (RectTransform)boxGo.transform;
        boxRt.SetParent(go.transform, false);
        boxRt.anchorMin = boxRt.anchorMax = new Vector2(0f, 1f);
        boxRt.pivot = new Vector2(0f, 1f);
        boxRt.anchoredPosition = Vector2.zero;
        boxRt.sizeDelta = new Vector2(BoxSize, BoxSize);

        var boxImage = boxGo.AddComponent<Image>();
        boxImage.sprite = UISprites.RoundedRect;
        boxImage.type = Image.Type.Sliced;
        boxImage.color = BoxColor;
        boxImage.raycastTarget = true;

        var checkGo = new GameObject("Checkmark", typeof(RectTransform));
        var checkRt = (RectTransform)checkGo.transform;
        checkRt.SetParent(boxRt, false);
        // Stretches the mark over the box with a 5-unit inset on each side, giving a 12x12 square
        // inside the 22x22 box.
        checkRt.anchorMin = new Vector2(0f, 0f);
        checkRt.anchorMax = new Vector2(1f, 1f);
        checkRt.offsetMin = new Vector2(5f, 5f);
        checkRt.offsetMax = new Vector2(-5f, -5f);

        var checkImage = checkGo.AddComponent<Image>();
        checkImage.sprite = UISprites.RoundedRect;
        checkImage.type = Image.Type.Sliced;
        checkImage.color = CheckColor;
        checkImage.raycastTarget = false;

        var toggle = go.AddComponent<Toggle>();
        toggle.transition = Selectable.Transition.None;
        toggle.targetGraphic = boxImage;
        toggle.isOn = item.Done;
        // The Toggle's graphic is never assigned, so the mark's visibility is set by hand here and
        // in the listener.
        checkImage.enabled = item.Done;

        // Done rows are locked and get no listener, so their callback is never called.
        if (item.Done)
        {
            toggle.interactable = false;
            return;
        }

        // The lambda captures this local and clears it after the first invoke, so the callback
        // fires only once even if the toggle turns on again.
        var callback = item.OnChecked;
        toggle.onValueChanged.AddListener((bool isOn) =>
        {
            if (checkImage != null)
                checkImage.enabled = isOn;
            if (!isOn)
                return;

            if (toggle != null)
                toggle.interactable = false;

            var cb = callback;
            callback = null;
            cb?.Invoke();
        });
    }

    /// <summary>
    /// Writes each localized value into the text and marks the panel's layout for rebuild, so the
    /// panel height follows the length of the new string.
    /// </summary>
    private void BindLocalized(TMP_Text target, string key)
    {
        var ls = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = (value) =>
        {
            if (target == null)
                return;
            target.text = value;
            // The handler can outlive the panel. This uses Unity's destroyed-object check.
            if (this != null)
                LayoutRebuilder.MarkLayoutForRebuild((RectTransform)transform);
        };

        ls.StringChanged += handler;
        bindings.Add((ls, handler));
    }

    private void Clear()
    {
        // Unsubscribes before destroying rows so that late string updates don't target them.
        foreach (var (str, handler) in bindings)
            str.StringChanged -= handler;
        bindings.Clear();

        // Goes backwards and detaches each child before Destroy, which only takes effect at the
        // end of the frame, so old rows leave the layout at once.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            var child = transform.GetChild(i);
            child.SetParent(null, false);
            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Covers destruction that doesn't go through Close, such as when the parent is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var (str, handler) in bindings)
            str.StringChanged -= handler;
        bindings.Clear();
    }
}

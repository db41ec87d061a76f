/*
 * A single modal dialog, built entirely in code the first time Show is called, that asks for a
 * reason. It consists of an overlay canvas, a dimmed full-screen panel, a localized title, a
 * multiline input and confirm/cancel buttons. Show stores the callbacks, chooses the title by
 * isSource and clears the input. Confirm hands the trimmed text to the confirm callback and Cancel
 * calls the cancel callback; both hide the panel and drop both callbacks before invoking one of
 * them. Localized texts follow StringChanged handlers, which OnDestroy unsubscribes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// Модальное окно ввода причины. Оверлей собирается кодом.
/// </summary>
public class ExchangeReasonPrompt : MonoBehaviour
{
    private const string SourceTitleKey = "exchange_source_prompt_title";
    private const string SinkTitleKey = "exchange_sink_prompt_title";
    private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.6f);
    private static readonly Color DialogColor = new Color(1f, 1f, 1f, 0.98f);
    private static readonly Color ConfirmColor = new Color(0.20f, 0.55f, 0.90f);
    private static readonly Color ConfirmDisabledColor = new Color(0.68f, 0.76f, 0.85f);
    private static readonly Color CancelColor = new Color(0.82f, 0.82f, 0.82f);
    private static readonly Color PlaceholderColor = new Color(0.20f, 0.20f, 0.20f, 0.50f);
    private static readonly Color InputBackground = new Color(0.93f, 0.95f, 0.97f);
    private static readonly Vector2 DialogSize = new Vector2(820f, 420f);
    private static readonly Vector2 ButtonSize = new Vector2(220f, 64f);

    /// <summary>
    /// This lives on the canvas object built by CreateInstance; OnDestroy nulls it, so the next
    /// Show builds a new one.
    /// </summary>
    private static ExchangeReasonPrompt instance;
    private GameObject panel;
    private TMP_InputField inputField;
    private TextMeshProUGUI titleText;
    private Button confirmButton;
    private Image confirmImage;
    private Action<string> onConfirm;
    private Action onCancel;
    /// <summary>
    /// Each LocalizedString is kept together with its handler so OnDestroy can unsubscribe exactly
    /// that pair.
    /// </summary>
    private readonly List<(LocalizedString localized, LocalizedString.ChangeHandler handler)> bindings =
        new List<(LocalizedString, LocalizedString.ChangeHandler)>();
    private LocalizedString titleBinding;
    private LocalizedString.ChangeHandler titleHandler;

    /// <summary>
    /// Calling Show while the dialog is already open replaces both callbacks, and the old ones are
    /// never invoked.
    /// </summary>
    public static void Show(bool isSource, Action<string> confirmCallback, Action cancelCallback = null)
    {
        if (instance == null) instance = CreateInstance();
        instance.onConfirm = confirmCallback;
        instance.onCancel = cancelCallback;
        instance.BindTitle(isSource ? SourceTitleKey : SinkTitleKey);
        instance.inputField.text = string.Empty;
        // This is called explicitly so the confirm button starts disabled and greyed for the empty
        // input.
        instance.UpdateConfirmState(string.Empty);
        instance.panel.SetActive(true);
        // Focuses the field so typing starts immediately.
        instance.inputField.ActivateInputField();
    }

    /// <summary>
    /// Hides the dialog without invoking the cancel callback.
    /// </summary>
    public static void Close()
    {
        if (instance == null || instance.panel == null) return;
        instance.panel.SetActive(false);
        instance.onConfirm = null;
        instance.onCancel = null;
    }

    private static ExchangeReasonPrompt CreateInstance()
    {
        var canvasObject = new GameObject("ExchangeReasonPromptCanvas", typeof(RectTransform));
        var canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A sorting order of 100 draws this canvas above overlay canvases with a lower order.
        canvas.sortingOrder = 100;

        var scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // The pixel sizes below are in 1920×1080 reference units, scaled by equally weighting
        // width and height.
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        canvasObject.AddComponent<GraphicRaycaster>();

        var prompt = canvasObject.AddComponent<ExchangeReasonPrompt>();
        prompt.Build();
        return prompt;
    }

    private void Build()
    {
        panel = new GameObject("Panel", typeof(RectTransform));
        var panelRect = (RectTransform)panel.transform;
        panelRect.SetParent(transform, false);
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.sizeDelta = Vector2.zero;
        // The full-screen dimming Image is a raycast target, so clicks on the UI beneath are
        // caught while the dialog is open.
        panel.AddComponent<Image>().color = OverlayColor;

        var dialog = CreateRect("Dialog", panelRect, Vector2.zero, DialogSize);
        var dialogImage = dialog.gameObject.AddComponent<Image>();
        dialogImage.sprite = UISprites.RoundedRect;
        dialogImage.type = Image.Type.Sliced;
        dialogImage.color = DialogColor;

        titleText = CreateText("Title", dialog, new Vector2(0f, 120f), new Vector2(720f, 140f), 32,
            Color.black);
        titleText.alignment = TextAlignmentOptions.Center;
        titleText.textWrappingMode = TextWrappingModes.Normal;

        BuildInputField(dialog);

        confirmButton = BuildButton(dialog, "ConfirmButton", new Vector2(170f, -145f), ConfirmColor,
            Color.white, "confirm");
        confirmButton.onClick.AddListener(Confirm);
        // Keeps the button's Image so UpdateConfirmState can recolour it.
        confirmImage = confirmButton.targetGraphic as Image;

        var cancelButton = BuildButton(dialog, "CancelButton", new Vector2(-170f, -145f), CancelColor,
            Color.black, "cancel");
        cancelButton.onClick.AddListener(Cancel);

        // The dialog is built hidden and only Show activates it.
        panel.SetActive(false);
    }

    private void BuildInputField(RectTransform dialog)
    {
        var inputRect = CreateRect("ReasonInputField", dialog, new Vector2(0f, 0f), new Vector2(700f, 110f));
        var background = inputRect.gameObject.AddComponent<Image>();
        background.sprite = UISprites.RoundedRect;
        background.type = Image.Type.Sliced;
        background.color = InputBackground;

        var textArea = CreateRect("Text Area", inputRect, new Vector2(0f, -0.5f), Vector2.zero);
        textArea.anchorMin = Vector2.zero;
        textArea.anchorMax = Vector2.one;
        // With stretched anchors, the sizeDelta of (-24, -16) insets the area by 12 units on each
        // side and 8 at the top and bottom; RectMask2D clips text to that area.
        textArea.sizeDelta = new Vector2(-24f, -16f);
        textArea.gameObject.AddComponent<RectMask2D>();

        var placeholder = CreateText("Placeholder", textArea, Vector2.zero, Vector2.zero, 26f, PlaceholderColor);
        StretchToParent(placeholder.transform as RectTransform);
        placeholder.alignment = TextAlignmentOptions.TopLeft;
        placeholder.textWrappingMode = TextWrappingModes.Normal;
        placeholder.fontStyle = FontStyles.Italic;
        // The placeholder text comes from the UI localization table and updates when the locale
        // changes.
        BindLocalized(placeholder, "exchange_reason_placeholder");

        var text = CreateText("Text", textArea, Vector2.zero, Vector2.zero, 26f, Color.black);
        StretchToParent(text.transform as RectTransform);
        text.alignment = TextAlignmentOptions.TopLeft;
        text.textWrappingMode = TextWrappingModes.Normal;

        inputField = inputRect.gameObject.AddComponent<TMP_InputField>();
        inputField.targetGraphic = background;
        inputField.textViewport = textArea;
        inputField.textComponent = text;
        inputField.placeholder = placeholder;
        // Enter inserts a newline instead of submitting, so the button is the only way to confirm.
        inputField.lineType = TMP_InputField.LineType.MultiLineNewline;
        // Every edit re-checks whether confirming is allowed.
        inputField.onValueChanged.AddListener(UpdateConfirmState);
    }

    private Button BuildButton(RectTransform dialog, string name, Vector2 position, Color color,
        Color labelColor, string labelKey)
    {
        var rect = CreateRect(name, dialog, position, ButtonSize);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = color;

        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;

        var label = CreateText("Label", rect, Vector2.zero, Vector2.zero, 26f, labelColor);
        StretchToParent(label.transform as RectTransform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, labelKey);

        return button;
    }

    private void UpdateConfirmState(string value)
    {
        // Whitespace-only input counts as empty, so "   " keeps the button disabled.
        bool hasText = !string.IsNullOrWhiteSpace(value);
        if (confirmButton != null) confirmButton.interactable = hasText;
        if (confirmImage != null)
            confirmImage.color = hasText ? ConfirmColor : ConfirmDisabledColor;
    }

    private void Confirm()
    {
        // Ignores clicks that arrive while the panel is hidden.
        if (!panel.activeSelf) return;

        // Trimming turns "  late  " into "late"; input that trims to empty leaves the dialog open.
        string reason = inputField != null ? inputField.text.Trim() : string.Empty;
        if (string.IsNullOrEmpty(reason)) return;

        panel.SetActive(false);
        // The callback is copied and both fields are cleared before invoking, so a callback that
        // calls Show again keeps its new callbacks.
        var callback = onConfirm;
        onConfirm = null;
        onCancel = null;
        callback?.Invoke(reason);
    }

    private void Cancel()
    {
        panel.SetActive(false);
        // Works like Confirm, but hides the dialog without checking whether it is active, and
        // passes no text.
        var callback = onCancel;
        onConfirm = null;
        onCancel = null;
        callback?.Invoke();
    }

    private static RectTransform CreateRect(string name, RectTransform parent,
        Vector2 anchoredPosition, Vector2 size)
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

    private TextMeshProUGUI CreateText(string name, RectTransform parent, Vector2 anchoredPosition,
        Vector2 size, float fontSize, Color color)
    {
        var rect = CreateRect(name, parent, anchoredPosition, size);
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        // The shared style is applied first so the size, colour and wrapping set next override it.
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        // Wrapping is off by default; callers turn it on where text may be long.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // Text ignores raycasts so clicks reach the input field and buttons behind it.
        text.raycastTarget = false;
        return text;
    }

    private static void StretchToParent(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
    }

    private void BindTitle(string key)
    {
        // Only one title binding is live at a time; removing the previous handler stops an earlier
        // key from overwriting the new title.
        if (titleBinding != null && titleHandler != null)
            titleBinding.StringChanged -= titleHandler;

        // Titles are looked up by key in the "UI" table.
        titleBinding = new LocalizedString("UI", key);
        titleHandler = value => { if (titleText != null) titleText.text = value; };
        titleBinding.StringChanged += titleHandler;
    }

    private void BindLocalized(TMP_Text target, string key)
    {
        var localized = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            if (target != null) target.text = value;
        };
        localized.StringChanged += handler;
        bindings.Add((localized, handler));
    }

    /// <summary>
    /// Clears the static instance only if it is this one, and detaches every localization handler
    /// so none of them runs after destruction.
    /// </summary>
    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (titleBinding != null && titleHandler != null)
            titleBinding.StringChanged -= titleHandler;
        foreach (var binding in bindings)
            binding.localized.StringChanged -= binding.handler;
        bindings.Clear();
    }
}

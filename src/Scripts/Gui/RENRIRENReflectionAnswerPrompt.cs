/*
 * Builds and runs a modal, full-screen text prompt for editing one answer. Show creates a single
 * shared overlay canvas in code on first use, fills the input field with the given answer and
 * stores the callbacks. The confirm button passes the trimmed text to onConfirm and the cancel
 * button calls onCancel; both hide the panel and drop the callbacks first. Close hides the prompt
 * without calling either callback. Labels are bound to the "UI" localization table and unbound in
 * OnDestroy, which also resets the shared instance so the next Show rebuilds the prompt.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rendert den Bestätigungsdialog für Reflexionsantworten.
/// </summary>
public class RENRIRENReflectionAnswerPrompt : MonoBehaviour
{
    /// <summary>
    /// Full-screen overlay holding the dialog; its active state is what Confirm checks to tell
    /// whether the prompt is open.
    /// </summary>
    private GameObject panel;
    private TMP_InputField inputField;

    private static readonly Color OverlayColor = new Color(0, 0, 0, 0.6f);
    private static readonly Color DialogColor = new Color(1f, 1f, 1f, 0.98f);
    private static readonly Color ConfirmColor = new Color(0.2f, 0.55f, 0.9f);
    private static readonly Color CancelColor = new Color(0.82f, 0.82f, 0.82f);
    private static readonly Color PlaceholderColor = new Color(0.2f, 0.2f, 0.2f, 0.5f);
    private static readonly Color InputBackground = new Color(0.93f, 0.95f, 0.97f);
    private static readonly Vector2 DialogSize = new Vector2(820, 460);
    private static readonly Vector2 ButtonSize = new Vector2(220, 64);

    /// <summary>
    /// Single shared prompt created on the first Show; Unity's null check also treats a destroyed
    /// instance as missing, so Show then builds a new one.
    /// </summary>
    private static RENRIRENReflectionAnswerPrompt instance;

    private readonly List<(LocalizedString localized, LocalizedString.ChangeHandler handler)> bindings =
        new List<(LocalizedString, LocalizedString.ChangeHandler)>();

    /// <summary>
    /// Callbacks of the current Show; the next Show replaces them without invoking them, and they
    /// are cleared whenever the prompt closes.
    /// </summary>
    private Action<string> onConfirm;
    private Action onCancel;

    public static void Show(
        string currentAnswer,
        Action<string> onConfirm,
        Action onCancel = null)
    {
        if (instance == null)
            instance = CreateInstance();

        instance.onConfirm = onConfirm;
        instance.onCancel = onCancel;
        instance.inputField.text = currentAnswer ?? string.Empty;
        instance.panel.SetActive(true);
        instance.inputField.ActivateInputField();
    }

    public static void Close()
    {
        if (instance == null || instance.panel == null)
            return;

        // Hides the prompt and drops the callbacks without invoking either of them.
        instance.panel.SetActive(false);
        instance.onConfirm = null;
        instance.onCancel = null;
    }

    private static RENRIRENReflectionAnswerPrompt CreateInstance()
    {
        GameObject root = new GameObject(
            nameof(RENRIRENReflectionAnswerPrompt) + "Canvas",
            typeof(RectTransform));

        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 100;

        CanvasScaler scaler = root.AddComponent<CanvasScaler>();
        // Scaling blends width and height equally against 1920x1080, so at 3840x2160 every dialog
        // unit becomes two pixels.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;

        root.AddComponent<GraphicRaycaster>();

        RENRIRENReflectionAnswerPrompt result = root.AddComponent<RENRIRENReflectionAnswerPrompt>();
        result.Build();
        return result;
    }

    private void Build()
    {
        // The panel stretches over the whole canvas; its semi-transparent Image is a raycast
        // target and so catches clicks meant for UI behind the prompt.
        panel = new GameObject("Panel", typeof(RectTransform));
        RectTransform panelRect = (RectTransform)panel.transform;
        panelRect.SetParent(transform, false);
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.sizeDelta = Vector2.zero;

        panel.AddComponent<Image>().color = OverlayColor;

        // Layout in dialog units around its center: the 820x460 dialog spans y -230..230, the
        // title 100..200, the input field -100..120 and the buttons -222..-158, with confirm at x
        // 60..280 and cancel at -280..-60.
        RectTransform dialog = CreateRect("Dialog", panelRect, Vector2.zero, DialogSize);
        Image dialogImage = dialog.gameObject.AddComponent<Image>();
        dialogImage.sprite = UISprites.RoundedRect;
        dialogImage.type = Image.Type.Sliced;
        dialogImage.color = DialogColor;

        TextMeshProUGUI title = CreateText("Title", dialog, new Vector2(0, 150), new Vector2(720, 100), 30, Color.black);
        title.alignment = TextAlignmentOptions.Center;
        title.textWrappingMode = TextWrappingModes.Normal;
        BindLocalized(title, "reflection_answer_prompt_title");

        BuildInputField(dialog);
        Button confirmButton = BuildButton(dialog, "ConfirmButton", new Vector2(170, -190), ConfirmColor, Color.white, "confirm");
        confirmButton.onClick.AddListener(Confirm);
        Button cancelButton = BuildButton(dialog, "CancelButton", new Vector2(-170, -190), CancelColor, Color.black, "cancel");
        cancelButton.onClick.AddListener(Cancel);

        panel.SetActive(false);
    }

    private void BuildInputField(RectTransform dialog)
    {
        RectTransform fieldRect = CreateRect("AnswerInputField", dialog, new Vector2(0, 10), new Vector2(720, 220));
        Image background = fieldRect.gameObject.AddComponent<Image>();
        background.sprite = UISprites.RoundedRect;
        background.type = Image.Type.Sliced;
        background.color = InputBackground;

        // Stretch anchors with sizeDelta (-24, -16) inset the text area 12 units left and right
        // and 8 units top and bottom, so the 720x220 field gets a 696x204 area; RectMask2D clips
        // text beyond it.
        RectTransform textArea = CreateRect("Text Area", fieldRect, new Vector2(0, -0.5f), Vector2.zero);
        textArea.anchorMin = Vector2.zero;
        textArea.anchorMax = Vector2.one;
        textArea.sizeDelta = new Vector2(-24, -16);
        textArea.gameObject.AddComponent<RectMask2D>();

        TextMeshProUGUI placeholder = CreateText("Placeholder", textArea, Vector2.zero, Vector2.zero, 26, PlaceholderColor);
        StretchToParent(placeholder.transform as RectTransform);
        placeholder.alignment = TextAlignmentOptions.TopLeft;
        // Overrides the NoWrap set by CreateText so long placeholder text wraps inside the area.
        placeholder.textWrappingMode = TextWrappingModes.Normal;
        placeholder.fontStyle = FontStyles.Italic;
        BindLocalized(placeholder, "reflection_answer_placeholder");

        TextMeshProUGUI inputText = CreateText("Text", textArea, Vector2.zero, Vector2.zero, 26, Color.black);
        StretchToParent(inputText.transform as RectTransform);
        inputText.alignment = TextAlignmentOptions.TopLeft;
        inputText.textWrappingMode = TextWrappingModes.Normal;

        // The input field is added after its text components exist so they can be wired at once;
        // TMP_InputField shows the placeholder while the text is empty.
        inputField = fieldRect.gameObject.AddComponent<TMP_InputField>();
        inputField.targetGraphic = background;
        inputField.textViewport = textArea;
        inputField.textComponent = inputText;
        inputField.placeholder = placeholder;
        // Enter inserts a newline instead of submitting, so the answer is taken over only through
        // the confirm button.
        inputField.lineType = TMP_InputField.LineType.MultiLineNewline;
    }

    private Button BuildButton(
        RectTransform dialog,
        string name,
        Vector2 position,
        Color color,
        Color labelColor,
        string labelKey)
    {
        RectTransform rect = CreateRect(name, dialog, position, ButtonSize);
        Image image = rect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = color;

        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;

        // The label covers the whole button but is not a raycast target, so clicks reach the
        // button's Image.
        TextMeshProUGUI label = CreateText("Label", rect, Vector2.zero, Vector2.zero, 26, labelColor);
        StretchToParent(label.transform as RectTransform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, labelKey);

        return button;
    }

    private void Confirm()
    {
        if (!panel.activeSelf)
            return;

        // The text is read and trimmed before hiding; an answer of only spaces arrives as an empty
        // string.
        string answer = inputField != null ? inputField.text.Trim() : string.Empty;
        panel.SetActive(false);

        // Both callbacks are cleared before the confirm callback runs, so a callback that calls
        // Show again keeps its new callbacks instead of losing them.
        Action<string> callback = onConfirm;
        onConfirm = null;
        onCancel = null;
        callback?.Invoke(answer);
    }

    private void Cancel()
    {
        panel.SetActive(false);

        Action callback = onCancel;
        onConfirm = null;
        onCancel = null;
        callback?.Invoke();
    }

    private static RectTransform CreateRect(
        string name,
        RectTransform parent,
        Vector2 anchoredPosition,
        Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        // Centered anchors and pivot make anchoredPosition an offset from the parent's center and
        // sizeDelta the full size.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;
        return rect;
    }

    private TextMeshProUGUI CreateText(
        string name,
        RectTransform parent,
        Vector2 anchoredPosition,
        Vector2 size,
        float fontSize,
        Color color)
    {
        TextMeshProUGUI text = CreateRect(name, parent, anchoredPosition, size).gameObject.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.NoWrap;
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

    private void BindLocalized(TMP_Text target, string key)
    {
        // Adding a StringChanged handler makes the Localization package load the entry from the
        // "UI" table and call the handler with it, and call it again after each locale change.
        LocalizedString localized = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            // The text component may already be destroyed when a late load or a locale change
            // arrives.
            if (target != null)
                target.text = value;
        };
        localized.StringChanged += handler;
        bindings.Add((localized, handler));
    }

    private void OnDestroy()
    {
        // Resetting the static reference lets the next Show build a fresh prompt.
        if (instance == this)
            instance = null;

        foreach (var (localized, handler) in bindings)
            localized.StringChanged -= handler;
        bindings.Clear();
    }
}

/*
 * Builds a rename dialog for a map flow entirely in code and shows it on demand with the current
 * label filled in. The static Show lazily creates one overlay canvas carrying this component. Its
 * Build creates the darkened backdrop, the dialog box, a localized title, the input field and
 * three buttons, and Show then stores the caller's callbacks. Confirm (button or submit in the
 * field), Delete and Cancel each hide the panel, clear all callbacks and then run only their own,
 * while Close hides and clears without running any. The static instance is reused across calls and
 * dropped in OnDestroy, which also removes the localization handlers.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

public class MapFlowRenamePrompt : MonoBehaviour
{
    /// <summary>
    /// Black at 60% alpha over the whole screen dims the scene behind the dialog.
    /// </summary>
    static readonly Color OverlayColor = new Color(0.00f, 0.00f, 0.00f, 0.60f);
    static readonly Color DialogColor = new Color(1.00f, 1.00f, 1.00f, 0.98f);
    static readonly Color ConfirmColor = new Color(0.20f, 0.55f, 0.90f);
    static readonly Color CancelColor = new Color(0.82f, 0.82f, 0.82f);
    static readonly Color DeleteColor = new Color(0.72f, 0.27f, 0.27f);
    static readonly Color PlaceholderColor = new Color(0.20f, 0.20f, 0.20f, 0.50f);
    static readonly Color InputBackground = new Color(0.93f, 0.95f, 0.97f);
    /// <summary>
    /// The dialog is 760 by 420 reference pixels. Buttons 220 wide at x = -250, 0 and 250 span -360
    /// to 360 with 30-pixel gaps, inside the dialog's half-width of 380.
    /// </summary>
    static readonly Vector2 DialogSize = new Vector2(760f, 420f);
    static readonly Vector2 ButtonSize = new Vector2(220f, 64f);
    readonly List<(LocalizedString, LocalizedString.ChangeHandler)> bindings =
        new List<(LocalizedString, LocalizedString.ChangeHandler)>();

    /// <summary>
    /// Shared by all calls to Show and Close; it is null until the first Show and again after the
    /// component is destroyed.
    /// </summary>
    static MapFlowRenamePrompt instance;

    GameObject panel;
    TMP_InputField inputField;
    Action<string> onConfirm;
    Action onDelete;
    Action onCancel;

    public static void Show(string currentLabel, Action<string> onConfirm, Action onDelete, Action onCancel = null)
    {
        if (instance == null)
        {
            instance = CreateInstance();
        }

        // Callbacks from an earlier Show that is still open are overwritten and never run.
        instance.onConfirm = onConfirm;
        instance.onDelete = onDelete;
        instance.onCancel = onCancel;
        // A null label becomes empty. The text is set before the panel is shown, and the field is
        // activated afterwards because focus needs an active object.
        instance.inputField.text = currentLabel ?? string.Empty;
        instance.panel.SetActive(true);
        instance.inputField.ActivateInputField();
    }

    public static void Close()
    {
        // Before the first Show there is nothing to close.
        if (instance == null || instance.panel == null)
        {
            return;
        }

        instance.panel.SetActive(false);
        // Unlike Cancel, Close hides the panel without running onCancel.
        instance.ClearCallbacks();
    }

    static MapFlowRenamePrompt CreateInstance()
    {
        var canvasObject = new GameObject("MapFlowRenamePromptCanvas", typeof(RectTransform));
        var canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A screen-space overlay canvas with sorting order 100 draws above overlay canvases that
        // have a lower order.
        canvas.sortingOrder = 100;

        var scaler = canvasObject.AddComponent<CanvasScaler>();
        // Scales with screen size against 1920x1080, weighting width and height equally, so all
        // fixed sizes below are in reference pixels.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        canvasObject.AddComponent<GraphicRaycaster>();

        var prompt = canvasObject.AddComponent<MapFlowRenamePrompt>();
        prompt.Build();
        return prompt;
    }

    void Build()
    {
        panel = new GameObject("Panel", typeof(RectTransform));
        var panelRect = (RectTransform)panel.transform;
        // Stretched over the whole canvas; the overlay Image on it also catches pointer clicks
        // aimed at UI behind the dialog.
        panelRect.SetParent(transform, false);
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.sizeDelta = Vector2.zero;

        var overlay = panel.AddComponent<Image>();
        overlay.color = OverlayColor;

        var dialogRect = CreateRect("Dialog", panelRect, Vector2.zero, DialogSize);
        var dialogImage = dialogRect.gameObject.AddComponent<Image>();
        dialogImage.sprite = UISprites.RoundedRect;
        dialogImage.type = Image.Type.Sliced;
        dialogImage.color = DialogColor;

        // The title, centred at y = 145 with a height of 80, covers 105 to 185, inside the
        // dialog's top edge at 210.
        var title = CreateText("Title", dialogRect, new Vector2(0f, 145f), new Vector2(680f, 80f), 32f, Color.black);
        title.alignment = TextAlignmentOptions.Center;
        BindLocalized(title, "flow_rename_title");

        BuildInputField(dialogRect);

        BuildButton(dialogRect, "CancelButton", new Vector2(-250f, -140f), CancelColor, Color.black, "cancel")
            .onClick.AddListener(Cancel);
        BuildButton(dialogRect, "DeleteButton", new Vector2(0f, -140f), DeleteColor, Color.white, "delete")
            .onClick.AddListener(Delete);
        BuildButton(dialogRect, "ConfirmButton", new Vector2(250f, -140f), ConfirmColor, Color.white, "rename")
            .onClick.AddListener(Confirm);

        // Built hidden; only Show activates it.
        panel.SetActive(false);
    }

    void BuildInputField(RectTransform dialog)
    {
        var inputRect = CreateRect("LabelInputField", dialog, new Vector2(0f, 20f), new Vector2(640f, 64f));
        var inputImage = inputRect.gameObject.AddComponent<Image>();
        inputImage.sprite = UISprites.RoundedRect;
        inputImage.type = Image.Type.Sliced;
        inputImage.color = InputBackground;

        // The text area fills the input field minus 12 pixels per side horizontally and 8
        // vertically (sizeDelta -24, -16), and RectMask2D clips text that runs past it.
        var textArea = CreateRect("Text Area", inputRect, new Vector2(0f, -0.5f), Vector2.zero);
        textArea.anchorMin = Vector2.zero;
        textArea.anchorMax = Vector2.one;
        textArea.sizeDelta = new Vector2(-24f, -16f);
        textArea.gameObject.AddComponent<RectMask2D>();

        // The placeholder is created before the text so it draws beneath it; TMP_InputField shows
        // it only while the field is empty.
        var placeholder = CreateText("Placeholder", textArea, Vector2.zero, Vector2.zero, 28f, PlaceholderColor);
        StretchToParent(placeholder.transform as RectTransform);
        placeholder.alignment = TextAlignmentOptions.MidlineLeft;
        placeholder.fontStyle = FontStyles.Italic;
        BindLocalized(placeholder, "flow_prompt_placeholder");

        var text = CreateText("Text", textArea, Vector2.zero, Vector2.zero, 28f, Color.black);
        StretchToParent(text.transform as RectTransform);
        text.alignment = TextAlignmentOptions.MidlineLeft;

        inputField = inputRect.gameObject.AddComponent<TMP_InputField>();
        inputField.targetGraphic = inputImage;
        inputField.textViewport = textArea;
        inputField.textComponent = text;
        inputField.placeholder = placeholder;
        // Submitting in the field confirms just like the rename button does.
        inputField.onSubmit.AddListener(_ => Confirm());
    }

    Button BuildButton(RectTransform dialog, string name, Vector2 position, Color color, Color labelColor, string labelKey)
    {
        var rect = CreateRect(name, dialog, position, ButtonSize);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = color;

        // The button uses the background Image as its target graphic, so hover and press tints
        // apply to that Image.
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;

        var label = CreateText("Label", rect, Vector2.zero, Vector2.zero, 26f, labelColor);
        StretchToParent(label.transform as RectTransform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, labelKey);
        return button;
    }

    void Confirm()
    {
        // Ignores calls while the panel is hidden, such as a submit arriving after another action
        // has already closed it.
        if (!panel.activeSelf) return;

        string label = inputField != null ? inputField.text.Trim() : string.Empty;
        panel.SetActive(false);
        // The callback is copied and all callbacks are cleared before invoking, so the callback
        // may call Show again and its new callbacks survive.
        var callback = onConfirm;
        ClearCallbacks();
        callback?.Invoke(label);
    }

    void Delete()
    {
        if (!panel.activeSelf) return;

        panel.SetActive(false);
        var callback = onDelete;
        ClearCallbacks();
        callback?.Invoke();
    }

    void Cancel()
    {
        panel.SetActive(false);
        // Runs onCancel, which Show allows to be left null.
        var callback = onCancel;
        ClearCallbacks();
        callback?.Invoke();
    }

    void ClearCallbacks()
    {
        onConfirm = null;
        onDelete = null;
        onCancel = null;
    }

    static RectTransform CreateRect(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size)
    {
        var obj = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)obj.transform;
        rt.SetParent(parent, false);
        // Centre anchors and pivot make anchoredPosition an offset from the parent's centre and
        // sizeDelta the absolute size.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = size;
        return rt;
    }

    TextMeshProUGUI CreateText(string name, RectTransform parent, Vector2 anchoredPosition,
        Vector2 size, float fontSize, Color color)
    {
        // The shared style is applied first and the size and colour then override it;
        // raycastTarget is off so clicks reach the button or input field beneath.
        var text = CreateRect(name, parent, anchoredPosition, size).gameObject.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        return text;
    }

    static void StretchToParent(RectTransform rt)
    {
        // Stretch anchors with a zero sizeDelta make the rect exactly match its parent.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
    }

    void BindLocalized(TMP_Text target, string key)
    {
        // The handler writes each resolved string into the label, also on locale changes, and is
        // stored with its LocalizedString so OnDestroy can remove exactly that delegate.
        var localized = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            if (target != null) target.text = value;
        };
        localized.StringChanged += handler;
        bindings.Add((localized, handler));
    }

    void OnDestroy()
    {
        // Clearing instance makes the next Show build a fresh canvas instead of using a destroyed
        // one.
        if (instance == this) instance = null;
        foreach (var binding in bindings)
            binding.Item1.StringChanged -= binding.Item2;
        bindings.Clear();
    }
}

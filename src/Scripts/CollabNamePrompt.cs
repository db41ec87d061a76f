/*
 * Shows a modal name dialog for multiplayer sessions, built entirely in code on first use. Show
 * lazily creates one static instance on its own screen-space canvas, stores the confirm and cancel
 * callbacks, clears the field, reveals the panel and focuses the input. Confirm, triggered by the
 * confirm button or by submitting the field, hides the panel and passes on the trimmed text.
 * Cancel hides it and calls the cancel callback. Both clear the stored callbacks, and all labels
 * follow the "UI" localization table through bindings that OnDestroy removes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

/// <summary>
/// Namens-Dialog für Multiplayer-Sitzungen ohne Name.
/// Eingabefeld, Bestätigen-Button und Überschrift sind in einem weißen, abgerundeten Kasten zentriert.
/// Der Canvas wird im Code erzeugt – kein Prefab, kein Inspector-Setup nötig.
/// </summary>
public class CollabNamePrompt : MonoBehaviour
{
    /// <summary>
    /// Shared by all Show calls and reset in OnDestroy, so the next Show builds a new canvas.
    /// </summary>
    private static CollabNamePrompt instance;

    private GameObject panel;
    private TMP_InputField inputField;
    private Action<string> onConfirm;
    private Action onCancel;
    /// <summary>
    /// Each source is kept with its handler so that OnDestroy can unsubscribe the exact delegate.
    /// </summary>
    private readonly List<(LocalizedString source, LocalizedString.ChangeHandler handler)> bindings =
        new List<(LocalizedString source, LocalizedString.ChangeHandler handler)>();

    private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.6f);
    private static readonly Color DialogColor = new Color(1f, 1f, 1f, 0.98f);
    private static readonly Color ConfirmColor = new Color(0.2f, 0.55f, 0.9f);
    private static readonly Color CancelColor = new Color(0.82f, 0.82f, 0.82f);
    private static readonly Color PlaceholderColor = new Color(0.2f, 0.2f, 0.2f, 0.5f);
    private static readonly Color InputBackground = new Color(0.93f, 0.95f, 0.97f);
    private static readonly Vector2 DialogSize = new Vector2(760f, 380f);
    private static readonly Vector2 ButtonSize = new Vector2(220f, 64f);

    public static void Show(Action<string> confirmCallback, Action cancelCallback = null)
    {
        if (instance == null)
        {
            instance = CreateInstance();
        }

        // Replaces the callbacks of a dialog that is still open from an earlier Show; only the
        // latest pair is ever called.
        instance.onConfirm = confirmCallback;
        instance.onCancel = cancelCallback;
        instance.inputField.text = string.Empty;
        instance.panel.SetActive(true);
        instance.inputField.ActivateInputField();
    }

    private static CollabNamePrompt CreateInstance()
    {
        GameObject canvasObject = new GameObject("CollabNamePromptCanvas", typeof(RectTransform));

        Canvas canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 100;

        CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Scales by a blend of width and height relative to 1920x1080. At 3840x2160 the factor is
        // 2, so the 760x380 dialog covers 1520x760 pixels.
        scaler.matchWidthOrHeight = 0.5f;

        canvasObject.AddComponent<GraphicRaycaster>();

        CollabNamePrompt prompt = canvasObject.AddComponent<CollabNamePrompt>();
        prompt.Build();
        return prompt;
    }

    private void Build()
    {
        panel = new GameObject("Panel", typeof(RectTransform));
        RectTransform panelRect = (RectTransform)panel.transform;
        panelRect.SetParent(transform, false);
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        // Anchors at 0 and 1 with zero size delta make the panel fill the screen. Its
        // semi-transparent Image dims the scene and, as a raycast target, catches clicks outside
        // the dialog.
        panelRect.sizeDelta = Vector2.zero;

        Image overlay = panel.AddComponent<Image>();
        overlay.color = OverlayColor;

        RectTransform dialog = CreateRect("Dialog", panelRect, Vector2.zero, DialogSize);
        Image dialogImage = dialog.gameObject.AddComponent<Image>();
        dialogImage.sprite = UISprites.RoundedRect;
        dialogImage.type = Image.Type.Sliced;
        dialogImage.color = DialogColor;

        // Überschrift oberhalb des Eingabefelds
        TextMeshProUGUI title = CreateText("Title", dialog, new Vector2(0f, 115f), new Vector2(680f, 120f), 34f, Color.black);
        title.alignment = TextAlignmentOptions.Center;
        BindLocalized(title, "collab_prompt_title");

        BuildInputField(dialog);
        // With centers at x ±170 and width 220, each button spans 60 to 280 on its side. That
        // leaves a 120 gap in the middle and stays inside the dialog's 380 half-width; confirm is
        // on the right, cancel on the left.
        Button confirmButton = BuildButton(dialog, "ConfirmButton", new Vector2(170f, -125f), ConfirmColor, Color.white, "confirm");
        Button cancelButton = BuildButton(dialog, "CancelButton", new Vector2(-170f, -125f), CancelColor, Color.black, "cancel");
        confirmButton.onClick.AddListener(Confirm);
        cancelButton.onClick.AddListener(Cancel);

        // Stays hidden until Show activates it.
        panel.SetActive(false);
    }

    private void BuildInputField(RectTransform dialog)
    {
        RectTransform fieldRect = CreateRect("NameInputField", dialog, new Vector2(0f, 10f), new Vector2(640f, 64f));
        Image fieldImage = fieldRect.gameObject.AddComponent<Image>();
        fieldImage.sprite = UISprites.RoundedRect;
        fieldImage.type = Image.Type.Sliced;
        fieldImage.color = InputBackground;

        // Text-Area mit Clipping – Input-Text und Placeholder werden darin gerendert
        RectTransform textArea = CreateRect("Text Area", fieldRect, new Vector2(0f, -0.5f), Vector2.zero);
        textArea.anchorMin = Vector2.zero;
        textArea.anchorMax = Vector2.one;
        // The negative size delta insets the stretched area by 12 left and right and 8 top and
        // bottom, so text keeps clear of the rounded border. RectMask2D clips input that
        // overflows.
        textArea.sizeDelta = new Vector2(-24f, -16f);
        textArea.gameObject.AddComponent<RectMask2D>();

        TextMeshProUGUI placeholder = CreateText("Placeholder", textArea, Vector2.zero, Vector2.zero, 28f, PlaceholderColor);
        StretchToParent((RectTransform)placeholder.transform);
        placeholder.alignment = TextAlignmentOptions.MidlineLeft;
        placeholder.fontStyle = FontStyles.Italic;
        BindLocalized(placeholder, "collab_prompt_placeholder");

        TextMeshProUGUI inputText = CreateText("Text", textArea, Vector2.zero, Vector2.zero, 28f, Color.black);
        StretchToParent((RectTransform)inputText.transform);
        inputText.alignment = TextAlignmentOptions.MidlineLeft;

        inputField = fieldRect.gameObject.AddComponent<TMP_InputField>();
        inputField.targetGraphic = fieldImage;
        inputField.textViewport = textArea;
        inputField.textComponent = inputText;
        inputField.placeholder = placeholder;
        // Pressing Enter in the field confirms through the same path as the button.
        inputField.onSubmit.AddListener(_ => Confirm());
    }

    private Button BuildButton(RectTransform dialog, string name, Vector2 position, Color color, Color labelColor, string labelKey)
    {
        RectTransform buttonRect = CreateRect(name, dialog, position, ButtonSize);
        Image image = buttonRect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = color;
        Button button = buttonRect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;

        TextMeshProUGUI label = CreateText("Label", buttonRect, Vector2.zero, Vector2.zero, 26f, labelColor);
        StretchToParent((RectTransform)label.transform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, labelKey);

        return button;
    }

    private void Confirm()
    {
        // Makes a second confirm a no-op once the panel is hidden, for example a submit followed
        // by a button click.
        if (!panel.activeSelf)
        {
            return;
        }

        string name = inputField != null ? inputField.text.Trim() : string.Empty;
        panel.SetActive(false);

        // The callback is copied and both fields are cleared before invoking. A callback that
        // calls Show again therefore keeps its newly stored callbacks.
        Action<string> callback = onConfirm;
        onConfirm = null;
        onCancel = null;
        callback?.Invoke(name);
    }

    private void Cancel()
    {
        panel.SetActive(false);

        Action callback = onCancel;
        onConfirm = null;
        onCancel = null;
        callback?.Invoke();
    }

    private static RectTransform CreateRect(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = size;
        return rt;
    }

    private TextMeshProUGUI CreateText(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size, float fontSize, Color color)
    {
        RectTransform rect = CreateRect(name, parent, anchoredPosition, size);
        TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // Labels take no raycasts, so clicks pass through to the button or input field beneath
        // them.
        text.raycastTarget = false;
        RenrirenTextStyle.Apply(text);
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
        LocalizedString source = new LocalizedString("UI", key);
        // The null check covers a text destroyed while its binding still exists, since Unity's ==
        // treats destroyed objects as null.
        LocalizedString.ChangeHandler handler = value =>
        {
            if (target != null)
            {
                target.text = value;
            }
        };
        // Subscribing makes Unity Localization load the entry and call the handler, and call it
        // again whenever the locale changes.
        source.StringChanged += handler;
        bindings.Add((source, handler));
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }

        foreach ((LocalizedString source, LocalizedString.ChangeHandler handler) in bindings)
        {
            source.StringChanged -= handler;
        }
        bindings.Clear();
    }
}

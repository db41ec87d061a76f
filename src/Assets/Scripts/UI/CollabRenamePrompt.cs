/*
 * Shows a modal dialog for entering a name, building its own overlay canvas and all controls in
 * code the first time Show is called, then reusing that one static instance. Show stores the OK
 * and cancel callbacks, fills in the current name, sets the OK button's state, and opens and
 * focuses the field. The OK button and the field's submit route to Confirm. Confirm trims the
 * text, hides the panel and clears both callbacks before calling the OK one, while Cancel does the
 * same for the cancel one. Close hides the dialog silently. Titles, placeholder and button labels
 * come from the "UI" localization table through handlers that OnDestroy removes again.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// Namensabfrage für die Lobby.
/// Erzeugt sich beim ersten Aufruf selbst: ein eigener, hoch sortierter Canvas (Sortierung 100).
/// </summary>
public class CollabRenamePrompt : MonoBehaviour
{
    /// <summary>
    /// The OK button switches between ConfirmColor and ConfirmDisabledColor depending on whether
    /// the field holds non-blank text.
    /// </summary>
    private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.6f);
    private static readonly Color DialogColor = new Color(1f, 1f, 1f, 0.98f);
    private static readonly Color ConfirmColor = new Color(0.2f, 0.55f, 0.9f);
    private static readonly Color ConfirmDisabledColor = new Color(0.68f, 0.76f, 0.85f);
    private static readonly Color CancelColor = new Color(0.82f, 0.82f, 0.82f);
    private static readonly Color PlaceholderColor = new Color(0.2f, 0.2f, 0.2f, 0.5f);
    private static readonly Color InputBackground = new Color(0.93f, 0.95f, 0.97f);

    /// <summary>
    /// Sizes are in reference pixels of the 1920×1080 canvas scaler set up in CreateInstance.
    /// </summary>
    private static readonly Vector2 DialogSize = new Vector2(760f, 380f);
    private static readonly Vector2 ButtonSize = new Vector2(220f, 64f);

    /// <summary>
    /// Reset in OnDestroy, so if the canvas is destroyed, the next Show builds a new one.
    /// </summary>
    private static CollabRenamePrompt instance;

    /// <summary>
    /// Each string and its handler are kept as a pair so OnDestroy can unsubscribe exactly the same
    /// delegates.
    /// </summary>
    private readonly List<(LocalizedString localized, LocalizedString.ChangeHandler handler)> bindings
        = new List<(LocalizedString, LocalizedString.ChangeHandler)>();

    private GameObject panel;
    private TMP_InputField inputField;
    private Button confirmButton;
    private Image confirmImage;
    /// <summary>
    /// Set per Show and cleared after any confirm, cancel or close, so each callback fires at most
    /// once.
    /// </summary>
    private Action<string> onConfirm;
    private Action onCancel;

    // ==================== ÖFFENTLICHE API ====================

    /// <summary>Zeigt den Dialog mit dem aktuellen Namen und den Callbacks für OK/Abbrechen.</summary>
    public static void Show(string currentName, Action<string> confirmCallback, Action cancelCallback = null)
    {
        if (instance == null)
        {
            instance = CreateInstance();
        }

        // Calling Show while the dialog is open replaces the earlier callbacks, and those are
        // never invoked.
        instance.onConfirm = confirmCallback;
        instance.onCancel = cancelCallback;

        // A null name becomes an empty field, which leaves OK disabled.
        instance.inputField.text = currentName ?? string.Empty;
        // Called explicitly so the button matches the new text whether or not setting it raises a
        // change event.
        instance.UpdateConfirmState();

        instance.panel.SetActive(true);
        instance.inputField.ActivateInputField();
        instance.inputField.Select();
    }

    /// <summary>Blendet den Dialog aus, ohne einen Callback auszulösen.</summary>
    public static void Close()
    {
        // Does nothing if the dialog was never built.
        if (instance == null || instance.panel == null) return;

        instance.panel.SetActive(false);
        instance.ClearCallbacks();
    }

    // ==================== AUFBAU ====================

    // Baut den eigenen Canvas ohne Prefab.
    private static CollabRenamePrompt CreateInstance()
    {
        var canvasObject = new GameObject("CollabRenamePromptCanvas", typeof(RectTransform));

        var canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 100 draws this overlay above overlay canvases with a lower sorting order.
        canvas.sortingOrder = 100;

        var scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A value of 0.5 weighs width and height equally when scaling against 1920×1080.
        scaler.matchWidthOrHeight = 0.5f;

        canvasObject.AddComponent<GraphicRaycaster>();

        // The component lives on the canvas object, so Build parents everything to the canvas.
        var prompt = canvasObject.AddComponent<CollabRenamePrompt>();
        prompt.Build();
        return prompt;
    }

    private void Build()
    {
        // Abdunkelnder Hintergrund, der die Eingabe modal macht
        panel = new GameObject("Panel", typeof(RectTransform));
        // The panel stretches over the whole screen, and its Image catches clicks meant for UI
        // behind it.
        var panelRect = (RectTransform)panel.transform;
        panelRect.SetParent(transform, false);
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.sizeDelta = Vector2.zero;

        var panelImage = panel.AddComponent<Image>();
        panelImage.color = OverlayColor;

        // Dialogkarte mittig
        var dialog = CreateRect("Dialog", panelRect, Vector2.zero, DialogSize);
        var dialogImage = dialog.gameObject.AddComponent<Image>();
        dialogImage.sprite = UISprites.RoundedRect;
        dialogImage.type = Image.Type.Sliced;
        dialogImage.color = DialogColor;

        // Titel
        var title = CreateText("Title", dialog, new Vector2(0f, 115f), new Vector2(680f, 120f), 34f, Color.black);
        title.alignment = TextAlignmentOptions.Center;
        BindLocalized(title, "collab_rename_title");

        BuildInputField(dialog);

        // Bestätigen / Abbrechen
        confirmButton = BuildButton(dialog, "ConfirmButton", new Vector2(170f, -125f), ConfirmColor, Color.white, "rename");
        confirmButton.onClick.AddListener(Confirm);
        confirmImage = confirmButton.targetGraphic as Image;

        var cancelButton = BuildButton(dialog, "CancelButton", new Vector2(-170f, -125f), CancelColor, Color.black, "cancel");
        cancelButton.onClick.AddListener(Cancel);

        // Stays hidden until Show activates it.
        panel.SetActive(false);
    }

    private void BuildInputField(RectTransform dialog)
    {
        var fieldRect = CreateRect("NameInputField", dialog, new Vector2(0f, 10f), new Vector2(640f, 64f));
        var fieldImage = fieldRect.gameObject.AddComponent<Image>();
        fieldImage.sprite = UISprites.RoundedRect;
        fieldImage.type = Image.Type.Sliced;
        fieldImage.color = InputBackground;

        // Anchors 0 to 1 with sizeDelta (-24, -16) inset the text area by 12 px on each side and 8
        // px at top and bottom, so the 640×64 field gives a 616×48 area.
        var textArea = CreateRect("Text Area", fieldRect, new Vector2(0f, -0.5f), Vector2.zero);
        textArea.anchorMin = Vector2.zero;
        textArea.anchorMax = Vector2.one;
        textArea.sizeDelta = new Vector2(-24f, -16f);
        // Clips text that runs past the inset area, since CreateText turns off wrapping.
        textArea.gameObject.AddComponent<RectMask2D>();

        var placeholder = CreateText("Placeholder", textArea, Vector2.zero, Vector2.zero, 28f, PlaceholderColor);
        StretchToParent((RectTransform)placeholder.transform);
        placeholder.alignment = TextAlignmentOptions.Left;
        placeholder.fontStyle = FontStyles.Italic;
        BindLocalized(placeholder, "collab_prompt_placeholder");

        var text = CreateText("Text", textArea, Vector2.zero, Vector2.zero, 28f, Color.black);
        StretchToParent((RectTransform)text.transform);
        text.alignment = TextAlignmentOptions.Left;

        inputField = fieldRect.gameObject.AddComponent<TMP_InputField>();
        inputField.targetGraphic = fieldImage;
        inputField.textViewport = textArea;
        inputField.textComponent = text;
        inputField.placeholder = placeholder;

        // Any edit re-checks whether OK may be pressed.
        inputField.onValueChanged.AddListener(_ => UpdateConfirmState());
        // Submitting from the field goes through Confirm, which repeats the hidden and blank
        // checks.
        inputField.onSubmit.AddListener(_ => Confirm());
    }

    private Button BuildButton(RectTransform dialog, string name, Vector2 position, Color color, Color labelColor, string labelKey)
    {
        var buttonRect = CreateRect(name, dialog, position, ButtonSize);

        var image = buttonRect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = color;

        var button = buttonRect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;

        // CreateText turns off raycasts on the label, so clicks pass through to the button.
        var label = CreateText("Label", buttonRect, Vector2.zero, Vector2.zero, 26f, labelColor);
        StretchToParent((RectTransform)label.transform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, labelKey);

        return button;
    }

    // ==================== ZUSTAND ====================

    private bool CanConfirm()
    {
        // A name made only of whitespace counts as empty.
        return inputField != null && !string.IsNullOrWhiteSpace(inputField.text);
    }

    /// <summary>OK-Button und dessen Farbe gemeinsam führen — sichtbar ausgegraut, solange leer.</summary>
    private void UpdateConfirmState()
    {
        bool canConfirm = CanConfirm();

        if (confirmButton != null)
        {
            confirmButton.interactable = canConfirm;
        }

        if (confirmImage != null)
        {
            confirmImage.color = canConfirm ? ConfirmColor : ConfirmDisabledColor;
        }
    }

    private void Confirm()
    {
        // Ignores calls while the dialog is hidden, so a late submit event cannot confirm a second
        // time.
        if (!panel.activeSelf) return;
        if (!CanConfirm()) return;

        // The name is passed on trimmed: "  Team 1 " becomes "Team 1".
        string text = inputField.text.Trim();
        panel.SetActive(false);

        // The callback is copied and cleared before it runs, so a handler that calls Show again
        // keeps the new callbacks it sets.
        Action<string> handler = onConfirm;
        ClearCallbacks();

        handler?.Invoke(text);
    }

    private void Cancel()
    {
        // Unlike Confirm, there is no hidden check, since it is reached only through the Cancel
        // button.
        panel.SetActive(false);

        Action handler = onCancel;
        ClearCallbacks();

        handler?.Invoke();
    }

    private void ClearCallbacks()
    {
        onConfirm = null;
        onCancel = null;
    }

    // ==================== HELFER ====================

    private static RectTransform CreateRect(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;

        rect.SetParent(parent, false);
        // Centre anchors and pivot make anchoredPosition an offset from the parent's centre and
        // sizeDelta the full size.
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;

        return rect;
    }

    private TextMeshProUGUI CreateText(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size, float fontSize, Color color)
    {
        // Text never wraps and ignores raycasts, so it cannot block input meant for the controls
        // beneath it.
        var text = CreateRect(name, parent, anchoredPosition, size).gameObject.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        RenrirenTextStyle.Apply(text);
        return text;
    }

    /// <summary>
    /// Fills the parent exactly, with no margin or offset.
    /// </summary>
    private static void StretchToParent(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
    }

    // "UI"-Tabelle per Schlüssel — solange der Dialog lebt, spiegelt er Sprachwechsel.
    private void BindLocalized(TMP_Text target, string key)
    {
        var localized = new LocalizedString("UI", key);
        // The check on target skips writes once the text object has been destroyed.
        LocalizedString.ChangeHandler handler = value =>
        {
            if (target != null)
            {
                target.text = value;
            }
        };
        localized.StringChanged += handler;
        bindings.Add((localized, handler));
    }

    private void OnDestroy()
    {
        // Clears the static field only if it points at this object, so destroying another copy
        // does not drop the live dialog.
        if (instance == this)
        {
            instance = null;
        }

        foreach (var binding in bindings)
        {
            // Removes each handler so localization no longer calls into this destroyed dialog.
            binding.localized.StringChanged -= binding.handler;
        }
        bindings.Clear();
    }
}

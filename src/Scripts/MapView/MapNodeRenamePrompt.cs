/*
 * Shows a dialog for editing a map node's name and role, builds its whole UI in code, and shares
 * one lazily created instance. The first Show creates an overlay canvas with a dialog, two labeled
 * input rows and cancel, delete and confirm buttons. Each Show stores three callbacks, hides or
 * shows the name row, moves the role row, and refreshes the confirm button. Confirm, Delete and
 * Cancel hide the panel, clear all callbacks and then invoke only the matching one. Close hides it
 * with no callback, and OnDestroy removes the localization handlers.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// Core map prompt for editing a node's label and assigned role separately.
/// Callers receive the result through the callbacks passed to <see cref="Show"/>.
/// </summary>
public class MapNodeRenamePrompt : MonoBehaviour
{
    /// <summary>
    /// Vertical layout offsets from the dialog center, in canvas reference units.
    /// </summary>
    private const float NameLabelY = 165f;
    private const float NameFieldY = 125f;
    private const float RoleLabelWithNameY = 60f;
    private const float RoleFieldWithNameY = 20f;
    /// <summary>
    /// Moves the role row up when alone: 60 + 105 = 165 and 20 + 105 = 125, exactly the name row's
    /// label and field positions.
    /// </summary>
    private const float RoleRowShiftWhenAlone = 105f;
    private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.6f);
    private static readonly Color DialogColor = new Color(1f, 1f, 1f, 0.98f);
    private static readonly Color ConfirmColor = new Color(0.2f, 0.55f, 0.9f);
    /// <summary>
    /// Paler confirm color shown while CanConfirm is false.
    /// </summary>
    private static readonly Color ConfirmDisabledColor = new Color(0.68f, 0.76f, 0.85f);
    private static readonly Color CancelColor = new Color(0.82f, 0.82f, 0.82f);
    private static readonly Color DeleteColor = new Color(0.72f, 0.27f, 0.27f);
    private static readonly Color PlaceholderColor = new Color(0.2f, 0.2f, 0.2f, 0.5f);
    private static readonly Color InputBackground = new Color(0.93f, 0.95f, 0.97f);
    private static readonly Color LabelColor = new Color(0.13f, 0.15f, 0.19f);
    private static readonly Vector2 DialogSize = new Vector2(760f, 600f);
    private static readonly Vector2 FieldSize = new Vector2(640f, 60f);
    /// <summary>
    /// Buttons at x = -250, 0 and 250, each 220 wide, span -360 to 360, inside the 760-wide
    /// dialog's ±380.
    /// </summary>
    private static readonly Vector2 ButtonSize = new Vector2(220f, 64f);

    /// <summary>
    /// Single shared prompt, built on the first Show and cleared in OnDestroy.
    /// </summary>
    private static MapNodeRenamePrompt instance;

    private readonly List<(LocalizedString text, LocalizedString.ChangeHandler handler)> bindings = new List<(LocalizedString, LocalizedString.ChangeHandler)>();
    private GameObject panel;
    private RectTransform nameRow;
    private TMP_InputField nameInput;
    private RectTransform roleRow;
    private TMP_InputField roleInput;
    private Button confirmButton;
    private Image confirmImage;
    private Action<string, string> onConfirm;
    private Action onDelete;
    private Action onCancel;
    /// <summary>
    /// Saved from Show so that CanConfirm and Confirm know whether the name field counts.
    /// </summary>
    private bool nameEditable;

    /// <summary>
    /// Shows the prompt. Set <paramref name="nameEditable"/> false for nodes whose name is fixed:
    /// the name field is hidden and only the role can be changed.
    /// </summary>
    public static void Show(string currentName, bool nameEditable, string currentRole,
        Action<string, string> onConfirm, Action onDelete, Action onCancel = null)
    {
        // Only the first call builds the canvas; later calls reuse it.
        if (instance == null)
        {
            instance = CreateInstance();
        }
        instance.onConfirm = onConfirm;
        instance.onDelete = onDelete;
        instance.onCancel = onCancel;
        instance.nameEditable = nameEditable;
        instance.nameRow.gameObject.SetActive(nameEditable);
        // A fixed name leaves the hidden field empty; CanConfirm and Confirm ignore it in that
        // case.
        instance.nameInput.text = nameEditable ? currentName ?? string.Empty : string.Empty;
        // Without a name field the role moves up to where the name field sat.
        instance.roleRow.anchoredPosition = new Vector2(0f, nameEditable ? 0f : RoleRowShiftWhenAlone);
        instance.roleInput.text = currentRole ?? string.Empty;
        // Called explicitly because nameEditable may have changed, and the listener only reacts to
        // name edits.
        instance.UpdateConfirmState();
        // Shown before focusing, so the first visible field receives keyboard focus.
        instance.panel.SetActive(true);
        (nameEditable ? instance.nameInput : instance.roleInput).ActivateInputField();
    }

    /// <summary>Closes the prompt without firing any callback.</summary>
    public static void Close()
    {
        // Does nothing before the first Show builds the panel.
        if (instance == null || instance.panel == null)
        {
            return;
        }
        instance.panel.SetActive(false);
        instance.ClearCallbacks();
    }

    private static MapNodeRenamePrompt CreateInstance()
    {
        GameObject canvasObject = new GameObject("MapNodeRenamePromptCanvas", typeof(RectTransform));
        Canvas canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Higher sorting order draws this canvas above screen-space overlay canvases with lower
        // orders.
        canvas.sortingOrder = 100;
        CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // All positions here are in 1920×1080 reference units; scaling blends width and height
        // equally.
        scaler.matchWidthOrHeight = 0.5f;
        canvasObject.AddComponent<GraphicRaycaster>();
        MapNodeRenamePrompt prompt = canvasObject.AddComponent<MapNodeRenamePrompt>();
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
        panelRect.sizeDelta = Vector2.zero;
        // Full-screen tinted image that dims the view and catches clicks meant for content behind
        // the dialog.
        panel.AddComponent<Image>().color = OverlayColor;

        RectTransform dialog = CreateRect("Dialog", panelRect, Vector2.zero, DialogSize);
        Image dialogImage = dialog.gameObject.AddComponent<Image>();
        dialogImage.sprite = UISprites.RoundedRect;
        dialogImage.type = Image.Type.Sliced;
        dialogImage.color = DialogColor;

        // At y = 250 the title sits near the top of the 600-high dialog, whose edge is at 300.
        TextMeshProUGUI title = CreateText("Title", dialog, new Vector2(0f, 250f), new Vector2(680f, 70f), 32f, Color.black);
        title.alignment = TextAlignmentOptions.Center;
        BindLocalized(title, "node_rename_title");

        nameRow = BuildField(dialog, "Name", NameLabelY, NameFieldY, "node_rename_name_label",
            "collab_prompt_placeholder", out nameInput);
        roleRow = BuildField(dialog, "Role", RoleLabelWithNameY, RoleFieldWithNameY, "role", "role_prompt_placeholder", out roleInput);
        // Only name edits re-evaluate confirm, because the role never affects it.
        nameInput.onValueChanged.AddListener(_ => UpdateConfirmState());
        // Enter in either field calls Confirm, which repeats the visibility and CanConfirm checks,
        // because submit bypasses the button's interactable state.
        nameInput.onSubmit.AddListener(_ => Confirm());
        roleInput.onSubmit.AddListener(_ => Confirm());

        Button cancelButton = BuildButton(dialog, "CancelButton", new Vector2(-250f, -240f), CancelColor,
            Color.black, "cancel");
        cancelButton.onClick.AddListener(Cancel);
        Button deleteButton = BuildButton(dialog, "DeleteButton", new Vector2(0f, -240f), DeleteColor,
            Color.white, "delete");
        deleteButton.onClick.AddListener(Delete);
        confirmButton = BuildButton(dialog, "ConfirmButton", new Vector2(250f, -240f), ConfirmColor,
            Color.white, "rename");
        confirmButton.onClick.AddListener(Confirm);
        // Kept so UpdateConfirmState can recolor the button along with disabling it.
        confirmImage = confirmButton.targetGraphic as Image;

        // Built hidden; Show reveals it.
        panel.SetActive(false);
    }

    /// <summary>Builds one labeled input row and returns its row transform.</summary>
    private RectTransform BuildField(RectTransform dialog, string name, float labelY, float fieldY,
        string labelKey, string placeholderKey, out TMP_InputField inputField)
    {
        // A zero-size row centered on the dialog: its children are placed relative to the dialog
        // center, so moving the row moves label and field together.
        RectTransform row = CreateRect(name + "Row", dialog, Vector2.zero, Vector2.zero);
        TextMeshProUGUI label = CreateText(name + "Label", row, new Vector2(0f, labelY), new Vector2(FieldSize.x, 26f), 18f, LabelColor);
        label.alignment = TextAlignmentOptions.MidlineLeft;
        BindLocalized(label, labelKey);

        RectTransform fieldRect = CreateRect(name + "InputField", row, new Vector2(0f, fieldY), FieldSize);
        Image field = fieldRect.gameObject.AddComponent<Image>();
        field.sprite = UISprites.RoundedRect;
        field.type = Image.Type.Sliced;
        field.color = InputBackground;

        // Stretched to the field with sizeDelta -24, -16, giving 12 units of inset left and right
        // and 8 at top and bottom.
        RectTransform textArea = CreateRect("Text Area", fieldRect, new Vector2(0f, -0.5f), Vector2.zero);
        textArea.anchorMin = Vector2.zero;
        textArea.anchorMax = Vector2.one;
        textArea.sizeDelta = new Vector2(-24f, -16f);
        // Clips text that is longer than the field, since the texts never wrap.
        textArea.gameObject.AddComponent<RectMask2D>();
        TextMeshProUGUI placeholder = CreateText("Placeholder", textArea, Vector2.zero, Vector2.zero, 26f, PlaceholderColor);
        StretchToParent(placeholder.transform as RectTransform);
        placeholder.alignment = TextAlignmentOptions.MidlineLeft;
        placeholder.fontStyle = FontStyles.Italic;
        BindLocalized(placeholder, placeholderKey);
        TextMeshProUGUI text = CreateText("Text", textArea, Vector2.zero, Vector2.zero, 26f, Color.black);
        StretchToParent(text.transform as RectTransform);
        text.alignment = TextAlignmentOptions.MidlineLeft;

        // The input field is added last and wired to the background, viewport, text and
        // placeholder made above.
        inputField = fieldRect.gameObject.AddComponent<TMP_InputField>();
        inputField.targetGraphic = field;
        inputField.textViewport = textArea;
        inputField.textComponent = text;
        inputField.placeholder = placeholder;
        return row;
    }

    private Button BuildButton(RectTransform dialog, string name, Vector2 position, Color color,
        Color labelColor, string labelKey)
    {
        RectTransform rect = CreateRect(name, dialog, position, ButtonSize);
        Image image = rect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = color;
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        TextMeshProUGUI label = CreateText("Label", rect, Vector2.zero, Vector2.zero, 26f, labelColor);
        StretchToParent(label.transform as RectTransform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, labelKey);
        return button;
    }

    /// <summary>Enabled unless an editable name is blank.</summary>
    private bool CanConfirm()
    {
        // The role may be empty, but an editable name must not be blank.
        return !nameEditable || !string.IsNullOrWhiteSpace(nameInput.text);
    }

    private void UpdateConfirmState()
    {
        bool enabled = CanConfirm();
        if (confirmButton != null)
        {
            confirmButton.interactable = enabled;
        }
        if (confirmImage != null)
        {
            confirmImage.color = enabled ? ConfirmColor : ConfirmDisabledColor;
        }
    }

    private void Confirm()
    {
        // Ignores submits while hidden and blocks a blank editable name, even when the trigger is
        // Enter rather than the button.
        if (!panel.activeSelf || !CanConfirm())
        {
            return;
        }
        // Callers receive an empty name whenever the name was not editable.
        string name = nameEditable && nameInput != null ? nameInput.text.Trim() : string.Empty;
        string role = roleInput != null ? roleInput.text.Trim() : string.Empty;
        panel.SetActive(false);
        Action<string, string> callback = onConfirm;
        // Callbacks are cleared before the call, so the callback may safely call Show again.
        ClearCallbacks();
        callback?.Invoke(name, role);
    }

    private void Delete()
    {
        // Returns early while the prompt is hidden, so a late click does not call onDelete.
        if (!panel.activeSelf)
        {
            return;
        }
        panel.SetActive(false);
        Action callback = onDelete;
        ClearCallbacks();
        callback?.Invoke();
    }

    private void Cancel()
    {
        // Unlike Confirm and Delete, Cancel does not check visibility; only the cancel button
        // calls it.
        panel.SetActive(false);
        Action callback = onCancel;
        ClearCallbacks();
        callback?.Invoke();
    }

    private void ClearCallbacks()
    {
        onConfirm = null;
        onDelete = null;
        onCancel = null;
    }

    private static RectTransform CreateRect(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size)
    {
        GameObject obj = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)obj.transform;
        rect.SetParent(parent, false);
        // Center anchor and pivot make anchoredPosition an offset from the parent's center.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;
        return rect;
    }

    private TextMeshProUGUI CreateText(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size,
        float fontSize, Color color)
    {
        TextMeshProUGUI text = CreateRect(name, parent, anchoredPosition, size).gameObject.AddComponent<TextMeshProUGUI>();
        // Applies the shared style first so the size and color set below override it.
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // Texts do not catch raycasts, so clicks reach the input fields and buttons under them.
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
        // Reads the same "UI" table as the other prompt. Subscribing below is what makes the
        // localized value get delivered to the target.
        LocalizedString localized = new LocalizedString("UI", key);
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
        // Clears the static reference only if it still points here, so a new prompt can be built
        // later.
        if (instance == this)
        {
            instance = null;
        }
        foreach ((LocalizedString text, LocalizedString.ChangeHandler handler) in bindings)
        {
            // Detaches each handler so destroyed texts no longer receive localization updates.
            text.StringChanged -= handler;
        }
        bindings.Clear();
    }
}

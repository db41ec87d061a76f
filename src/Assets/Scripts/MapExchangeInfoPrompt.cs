/*
 * Presents a modal help dialog about the map exchange function on a dedicated overlay canvas,
 * created in code on the first Show and kept for reuse. Show builds the canvas on demand and
 * switches the full-screen panel on; Close switches it off, and the blue button at the bottom
 * calls Close. The title, the four body rows and the button label all take their text from the
 * "UI" string table through handlers that Build registers and OnDestroy removes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

// Informationsdialog zur Map-Exchange-Funktion. Schließt nur über den blauen
// Schließen-Button und hat keinen X-Button in der Titelleiste.
public class MapExchangeInfoPrompt : MonoBehaviour
{
    /// <summary>
    /// Only the width is fixed; the ContentSizeFitter set in Build sizes the height to the content.
    /// </summary>
    private const float DialogWidth = 820f;

    /// <summary>
    /// A 60% black layer over the whole screen that dims and, as a raycast target by default,
    /// blocks input to everything behind the dialog.
    /// </summary>
    private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.6f);
    private static readonly Color DialogColor = new Color(1f, 1f, 1f, 0.98f);
    private static readonly Color CloseColor = new Color(0.2f, 0.55f, 0.9f);
    private static readonly Color InkColor = new Color(0.13f, 0.15f, 0.19f);

    private static readonly Vector2 CloseButtonSize = new Vector2(220f, 60f);

    /// <summary>
    /// The one shared prompt; OnDestroy resets it so that a later Show creates a new canvas.
    /// </summary>
    private static MapExchangeInfoPrompt instance;

    private GameObject panel;
    private RectTransform dialog;

    // Schlüssel der Fließtext-Zeilen; Reihenfolge in der Vertikal-Gruppe.
    private static readonly string[] RowKeys = { "exchange_info_drag", "exchange_info_reason", "exchange_info_locked", "exchange_info_reflection" };

    /// <summary>
    /// Localized strings together with the handler each was given, kept so the exact delegates can
    /// be unsubscribed.
    /// </summary>
    private readonly List<(LocalizedString, LocalizedString.ChangeHandler)> bindings = new List<(LocalizedString, LocalizedString.ChangeHandler)>();

    public static void Show()
    {
        // The overloaded Unity null check also counts a destroyed component as missing, which
        // triggers a rebuild.
        if (instance == null)
        {
            instance = CreateInstance();
        }
        instance.panel.SetActive(true);
    }

    public static void Close()
    {
        // Does nothing if no prompt exists yet or its panel is gone.
        if (instance == null || instance.panel == null)
            return;
        instance.panel.SetActive(false);
    }

    private static MapExchangeInfoPrompt CreateInstance()
    {
        GameObject canvasObject = new GameObject("MapExchangeInfoPromptCanvas", typeof(RectTransform));
        Canvas canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 100 places this canvas in front of overlay canvases with a lower sorting order.
        canvas.sortingOrder = 100;

        CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Scales from a 1920x1080 reference with width and height weighted equally (0.5), so the
        // dialog keeps its relative size on other screens.
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        // The raycaster is what lets the close button receive clicks on this canvas.
        canvasObject.AddComponent<GraphicRaycaster>();

        MapExchangeInfoPrompt prompt = canvasObject.AddComponent<MapExchangeInfoPrompt>();
        // Build runs here because Show reads panel immediately after CreateInstance returns.
        prompt.Build();
        return prompt;
    }

    private void Build()
    {
        panel = new GameObject("Panel", typeof(RectTransform));
        RectTransform panelRect = (RectTransform)panel.transform;
        // Zero-to-one anchors with zero size delta make the panel fill the canvas.
        panelRect.SetParent(transform, false);
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.sizeDelta = Vector2.zero;
        panel.AddComponent<Image>().color = OverlayColor;

        GameObject dialogObject = new GameObject("Dialog", typeof(RectTransform));
        dialog = (RectTransform)dialogObject.transform;
        dialog.SetParent(panelRect, false);
        // Centred anchors and pivot keep the dialog centred while its height grows in both
        // directions.
        dialog.anchorMin = new Vector2(0.5f, 0.5f);
        dialog.anchorMax = new Vector2(0.5f, 0.5f);
        dialog.pivot = new Vector2(0.5f, 0.5f);
        // The height of 0 is replaced by the ContentSizeFitter with the preferred height.
        dialog.sizeDelta = new Vector2(DialogWidth, 0f);

        Image dialogImage = dialogObject.AddComponent<Image>();
        dialogImage.sprite = UISprites.RoundedRect;
        dialogImage.type = Image.Type.Sliced;
        dialogImage.color = DialogColor;

        VerticalLayoutGroup dialogLayout = dialogObject.AddComponent<VerticalLayoutGroup>();
        dialogLayout.padding = new RectOffset(40, 40, 36, 36);
        dialogLayout.spacing = 16f;
        dialogLayout.childAlignment = TextAnchor.UpperCenter;
        // Child sizes are driven by the group, and each child's height comes from its preferred
        // height, so rows with more wrapped lines take more space.
        dialogLayout.childControlWidth = true;
        dialogLayout.childControlHeight = true;
        dialogLayout.childForceExpandWidth = true;
        dialogLayout.childForceExpandHeight = false;

        // Höhe richtet sich nach dem Inhalt; Promptbreite bleibt fest.
        ContentSizeFitter fitter = dialogObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        TextMeshProUGUI title = CreateText("Title", 30f, Color.black);
        title.fontStyle = FontStyles.Bold;
        title.alignment = TextAlignmentOptions.Center;
        BindLocalized(title, "exchange_info_title");

        foreach (string key in RowKeys)
        {
            TextMeshProUGUI row = CreateText("Row_" + key, 20f, InkColor);
            row.alignment = TextAlignmentOptions.TopLeft;
            BindLocalized(row, key);
        }

        BuildCloseButton();

        // The dialog starts hidden, and Show turns it on right after building.
        panel.SetActive(false);
    }

    // Blauer Schließen-Button (ohne X).
    private void BuildCloseButton()
    {
        GameObject buttonObject = new GameObject("CloseButton", typeof(RectTransform));
        buttonObject.transform.SetParent(dialog, false);

        LayoutElement layout = buttonObject.AddComponent<LayoutElement>();
        layout.preferredWidth = CloseButtonSize.x;
        layout.preferredHeight = CloseButtonSize.y;
        // minHeight stops the layout from shrinking the button below 60 units.
        layout.minHeight = CloseButtonSize.y;

        Image image = buttonObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = CloseColor;

        Button button = buttonObject.AddComponent<Button>();
        button.targetGraphic = image;
        // Close is static and hides the panel of the shared instance.
        button.onClick.AddListener(Close);

        GameObject labelObject = new GameObject("Label", typeof(RectTransform));
        RectTransform labelRect = (RectTransform)labelObject.transform;
        labelRect.SetParent(buttonObject.transform, false);
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        // With zero size delta on full anchors, the label covers the whole button.
        labelRect.sizeDelta = Vector2.zero;
        labelRect.anchoredPosition = Vector2.zero;

        TextMeshProUGUI text = labelObject.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = 24f;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        // The label ignores raycasts, so clicks reach the button's Image underneath.
        text.raycastTarget = false;
        BindLocalized(text, "close");
    }

    private TextMeshProUGUI CreateText(string name, float fontSize, Color color)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(dialog, false);
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        // Wrapping within the fixed width raises the text's preferred height, which the layout and
        // fitter pass on to the dialog.
        text.textWrappingMode = TextWrappingModes.Normal;
        text.raycastTarget = false;
        return text;
    }

    private void BindLocalized(TMP_Text target, string key)
    {
        // Subscribing triggers the lookup in table "UI". The handler is called with the text once
        // it is loaded and again after every locale switch.
        LocalizedString localized = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            // If the event arrives after the text object was destroyed, Unity's null check skips
            // the write.
            if (target == null) return;
            target.text = value;
            // Textlängen unterscheiden sich zwischen den Sprachen, daher
            // Auto-Layout je Wechsel neu aufbauen.
            if (dialog != null)
                LayoutRebuilder.MarkLayoutForRebuild(dialog);
        };
        localized.StringChanged += handler;
        bindings.Add((localized, handler));
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;

        // Removing every handler keeps the strings from calling into destroyed text objects.
        foreach ((LocalizedString localized, LocalizedString.ChangeHandler handler) in bindings)
            localized.StringChanged -= handler;
        bindings.Clear();
    }
}

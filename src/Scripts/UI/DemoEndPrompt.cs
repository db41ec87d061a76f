/*
 * Builds an end-of-demo overlay in code on first use and reuses it afterwards: a full-screen dim
 * panel with a centred dialog holding a localized title, a body text and a quit button. Show
 * creates the static instance when needed, then disables the player's movement and interaction and
 * frees the cursor so the dialog can be clicked. Localized texts stay bound to their table entries
 * until the object is destroyed, when the handlers are removed and the static instance is cleared.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

public class DemoEndPrompt : MonoBehaviour
{
    /// <summary>
    /// Created on demand and reset in OnDestroy, so a destroyed canvas is rebuilt by the next Show.
    /// </summary>
    private static DemoEndPrompt instance;
    /// <summary>
    /// Each localized string paired with the handler subscribed to it, kept so OnDestroy can
    /// unsubscribe the same delegates.
    /// </summary>
    private readonly List<(LocalizedString str, LocalizedString.ChangeHandler handler)> bindings = new List<(LocalizedString, LocalizedString.ChangeHandler)>();
    private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.85f);
    private static readonly Color DialogColor = new Color(1f, 1f, 1f, 0.98f);
    private static readonly Color QuitColor = new Color(0.82f, 0.25f, 0.25f);
    /// <summary>
    /// Sizes are in reference pixels of the 1920×1080 scaler set up in CreateInstance.
    /// </summary>
    private static readonly Vector2 DialogSize = new Vector2(820f, 420f);
    private static readonly Vector2 ButtonSize = new Vector2(260f, 70f);

    private GameObject panel;
    private PlayerController playerController;
    private PlayerInteraction playerInteraction;

    // Wird von PlantPickup beim ersten Aufnehmen aufgerufen – zeigt einen "Demo beendet"-
    // Dialog samt "Beenden"-Knopf.
    public static void Show()
    {
        if (instance == null)
        {
            instance = CreateInstance();
        }
        instance.ShowInternal();
    }

    /// <summary>
    /// Creates the overlay canvas with its scaler and raycaster, adds this component and builds the
    /// UI beneath it; sortingOrder 200 draws it above overlay canvases with a lower order.
    /// </summary>
    static DemoEndPrompt CreateInstance()
    {
        GameObject canvasObject = new GameObject("DemoEndPromptCanvas", typeof(RectTransform));
        Canvas canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 200;
        CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // With 0.5, width and height count equally when the screen aspect differs from the
        // reference.
        scaler.matchWidthOrHeight = 0.5f;
        canvasObject.AddComponent<GraphicRaycaster>();

        DemoEndPrompt p = canvasObject.AddComponent<DemoEndPrompt>();
        p.Build();
        return p;
    }

    /// <summary>
    /// Builds panel, dialog, title, body and button in that order; the panel starts hidden and only
    /// ShowInternal activates it.
    /// </summary>
    void Build()
    {
        panel = new GameObject("Panel", typeof(RectTransform));
        RectTransform rt = (RectTransform)panel.transform;
        rt.SetParent(transform, false);
        // Anchors from 0 to 1 with zero sizeDelta make the panel cover the whole canvas, so its
        // image dims and catches clicks meant for everything behind it.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        panel.AddComponent<Image>().color = OverlayColor;

        RectTransform dialog = CreateRect("Dialog", rt, Vector2.zero, DialogSize);
        Image dialogImage = dialog.gameObject.AddComponent<Image>();
        // Sliced mode stretches the rounded sprite's centre and keeps its corners.
        dialogImage.sprite = UISprites.RoundedRect;
        dialogImage.type = Image.Type.Sliced;
        dialogImage.color = DialogColor;

        TextMeshProUGUI title = CreateText("Title", dialog, new Vector2(0f, 130f), new Vector2(740f, 90f), 40f, Color.black);
        title.alignment = TextAlignmentOptions.Center;
        title.fontStyle = FontStyles.Bold;
        BindLocalized(title, "demo_end_title");

        TextMeshProUGUI body = CreateText("Body", dialog, new Vector2(0f, 10f), new Vector2(700f, 180f), 28f, Color.black);
        body.alignment = TextAlignmentOptions.Center;
        body.textWrappingMode = TextWrappingModes.Normal;
        BindLocalized(body, "demo_end_body");

        Button quitButton = BuildButton(dialog, "QuitButton", new Vector2(0f, -150f), QuitColor, Color.white, "demo_end_quit_button");
        quitButton.onClick.AddListener(QuitGame);

        panel.SetActive(false);
    }

    Button BuildButton(RectTransform dialog, string name, Vector2 position, Color color, Color labelColor, string labelKey)
    {
        RectTransform buttonRect = CreateRect(name, dialog, position, ButtonSize);
        Image image = buttonRect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = color;
        Button button = buttonRect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;

        // The zero size is replaced by StretchToParent, so the label fills the button.
        TextMeshProUGUI label = CreateText("Label", buttonRect, Vector2.zero, Vector2.zero, 28f, labelColor);
        StretchToParent(label.transform as RectTransform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, labelKey);
        return button;
    }

    void ShowInternal()
    {
        // The player is looked up by tag on each Show; if none is found, components cached by an
        // earlier Show are still disabled.
        GameObject player = GameObject.FindGameObjectWithTag("Player");
        if (player != null)
        {
            playerController = player.GetComponent<PlayerController>();
            playerInteraction = player.GetComponent<PlayerInteraction>();
        }
        if (playerController != null) playerController.enabled = false;
        if (playerInteraction != null) playerInteraction.enabled = false;

        // The cursor must be free and visible so the quit button can be clicked.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        panel.SetActive(true);
    }

    /// <summary>
    /// Ends the built player; in the Unity editor this call has no effect.
    /// </summary>
    void QuitGame()
    {
        Application.Quit();
    }

    static RectTransform CreateRect(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        // Centre anchors and pivot make anchoredPosition an offset from the parent's centre, so
        // the title sits 130 units above the dialog centre.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = size;
        return rt;
    }

    TextMeshProUGUI CreateText(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size, float fontSize, Color color)
    {
        RectTransform rt = CreateRect(name, parent, anchoredPosition, size);
        TextMeshProUGUI text = rt.gameObject.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // Texts are left out of UI raycasts, so the images beneath them take the hits.
        text.raycastTarget = false;
        return text;
    }

    static void StretchToParent(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Looks up key in the UI table; the handler writes each loaded or changed value into target
    /// and skips it once target is destroyed.
    /// </summary>
    void BindLocalized(TMP_Text target, string key)
    {
        LocalizedString str = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            if (target != null) target.text = value;
        };
        str.StringChanged += handler;
        bindings.Add((str, handler));
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
        foreach (var (str, handler) in bindings)
        {
            str.StringChanged -= handler;
        }
        bindings.Clear();
    }
}

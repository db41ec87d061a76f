using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// Gemeinsamer Aufbau der kleinen Buttons oben links in der Map (Bedienungs-Info, Übersicht der
/// Wirkungs- bzw. Innovationsanalyse): blauer, abgerundeter Button mit weißer Beschriftung, der nur in
/// den Ansichten sichtbar ist, für die er gedacht ist. Alle liegen an derselben Stelle; ihre Ansichten
/// überschneiden sich nicht.
/// </summary>
public class MapViewButton : MonoBehaviour
{
    private const float Margin = 14f;
    private const float Height = 44f;
    private const float FontSize = 20f;

    private static readonly Color ButtonColor = new Color(0.2f, 0.55f, 0.9f);

    private GameObject buttonObject;
    private Func<RENRIRENViewMode, bool> visibleIn;
    private LocalizedString label;
    private LocalizedString.ChangeHandler labelHandler;

    /// <summary>
    /// Legt den Button im Viewport der Map an.
    /// </summary>
    /// <param name="labelKey">Schlüssel der Beschriftung in der Tabelle "UI"; null = <paramref name="fixedText"/>.</param>
    /// <param name="fixedText">Sprachunabhängige Beschriftung (Symbol), wenn kein Schlüssel angegeben ist.</param>
    public static void Create(RectTransform parent, string name, float width,
        Func<RENRIRENViewMode, bool> visibleIn, UnityAction onClick, string labelKey, string fixedText = null)
    {
        // Der Halter bleibt aktiv und hört auf die Ansicht; ein- und ausgeblendet wird nur der Button darin.
        GameObject holder = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)holder.transform;
        rect.SetParent(parent, false);
        Vector2 topLeft = new Vector2(0f, 1f);
        rect.anchorMin = topLeft;
        rect.anchorMax = topLeft;
        rect.pivot = topLeft;
        rect.anchoredPosition = new Vector2(Margin, -Margin);
        rect.sizeDelta = new Vector2(width, Height);

        GameObject buttonObject = CreateStretched("Button", rect);

        Image image = buttonObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = ButtonColor;

        Button button = buttonObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(onClick);

        TextMeshProUGUI text = CreateStretched("Label", buttonObject.transform).AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = FontSize;
        text.fontStyle = FontStyles.Bold;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;

        MapViewButton view = holder.AddComponent<MapViewButton>();
        view.buttonObject = buttonObject;
        view.visibleIn = visibleIn;
        if (labelKey != null)
            view.BindLabel(text, labelKey);
        else
            text.text = fixedText;

        // Beim Anlegen gleich die aktuelle Ansicht übernehmen, nicht erst beim nächsten Umschalten.
        view.ApplyViewMode(RENRIRENViewController.Mode);
    }

    /// <summary>Kind, das sein Elternelement ganz ausfüllt.</summary>
    private static GameObject CreateStretched(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        return go;
    }

    private void OnEnable()
    {
        RENRIRENViewController.ModeChanged += ApplyViewMode;
        ApplyViewMode(RENRIRENViewController.Mode);
    }

    private void OnDisable()
    {
        RENRIRENViewController.ModeChanged -= ApplyViewMode;
    }

    private void OnDestroy()
    {
        if (label != null)
            label.StringChanged -= labelHandler;
    }

    private void ApplyViewMode(RENRIRENViewMode mode)
    {
        if (buttonObject != null && visibleIn != null)
            buttonObject.SetActive(visibleIn(mode));
    }

    private void BindLabel(TMP_Text target, string key)
    {
        label = new LocalizedString("UI", key);
        labelHandler = value =>
        {
            if (target != null)
                target.text = value;
        };
        label.StringChanged += labelHandler;
    }
}

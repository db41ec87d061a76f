/*
 * Builds a floating map legend entirely in code. Create makes a panel anchored to the top right of
 * the given parent, and Build stacks rows downward from a running top offset; each row is a
 * coloured line sample plus a localized label. Labels are tied to entries of the "UI" string table
 * through LocalizedString handlers, which are kept in a list and removed in OnDestroy. Two pairs
 * of tall rows share the same slots. ApplyViewMode switches between them once at the end of Build
 * and again on every RENRIRENViewController.ModeChanged while the component is enabled.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

/// <summary>
/// Zeichenschlüssel der Map: erklärt durchgezogene und gestrichelte Flows, die Rollen-Beschriftung
/// und je nach Ansicht die Zeilen des eigenen bzw. des Innovations-Flows.
/// </summary>
public class MapLegendView : MonoBehaviour
{
    /// <summary>
    /// Layout sizes are in canvas units. Every child is positioned from the panel's top-left
    /// corner, with y growing more negative downward.
    /// </summary>
    private const float Width = 260f;
    private const float Padding = 14f;
    private const float RowHeight = 24f;
    private const float TallRowHeight = 48f;
    private const float TitleHeight = 24f;
    private const float SeparatorSpace = 9f;
    private const float SampleWidth = 32f;
    private const float SampleThickness = 4f;
    private const float TextFontSize = 15f;
    private const float TitleFontSize = 16f;

    /// <summary>Größe und Randabstand des schwebenden Felds.</summary>
    public const float PanelWidth = Width;
    public const float PanelMargin = Padding;
    /// <summary>
    /// Must match the height Build uses: 14 padding + 24 title + 9 separator + 4 rows of 24 + 2
    /// tall rows of 48 + 14 padding = 253. Changing the rows without updating this makes them
    /// overhang the panel or leaves empty space below them.
    /// </summary>
    public const float PanelHeight = 253f;

    /// <summary>
    /// Alpha 0.96 lets the map show faintly through the panel background.
    /// </summary>
    private static readonly Color PanelColor = new Color(0.91f, 0.92f, 0.94f, 0.96f);
    private static readonly Color InkColor = new Color(0.13f, 0.15f, 0.19f);

    /// <summary>
    /// Holds each localized string with the exact handler delegate added to it, so OnDestroy can
    /// remove those same delegate instances.
    /// </summary>
    private readonly List<(LocalizedString localized, LocalizedString.ChangeHandler handler)> bindings =
        new List<(LocalizedString localized, LocalizedString.ChangeHandler handler)>();

    /// <summary>
    /// Material created at runtime for the dashed sample. It is not released together with the
    /// GameObject, so OnDestroy destroys it explicitly.
    /// </summary>
    private Material dashMaterial;

    // Zeilen, die je nach Ansicht ein- oder ausgeblendet werden: die Impact-Analyse zeigt die
    // Zeilen des eigenen Flows, die Innovations-Analyse die des Innovations-Flows.
    private GameObject youFlowIncompleteSampleGo;
    private GameObject youFlowIncompleteTextGo;
    private GameObject youFlowSampleGo;
    private GameObject youFlowTextGo;
    private GameObject innovationFlowIncompleteSampleGo;
    private GameObject innovationFlowIncompleteTextGo;
    private GameObject innovationFlowSampleGo;
    private GameObject innovationFlowTextGo;

    /// <summary>Legt das schwebende Legenden-Feld oben rechts in den Canvas-Container an.</summary>
    public static MapLegendView Create(RectTransform parent, Color flowColor, Color youFlowColor,
        Color youFlowIncompleteColor, Color newFlowColor, Color roleColor)
    {
        var panelGo = new GameObject("MapLegend", typeof(RectTransform));
        var panel = (RectTransform)panelGo.transform;
        panel.SetParent(parent, false);
        // Anchor and pivot both sit at the parent's top-right corner. The negative anchored offset
        // therefore places the panel 14 units in from that corner, whatever the parent's size.
        var topRight = new Vector2(1f, 1f);
        panel.anchorMin = topRight;
        panel.anchorMax = topRight;
        panel.pivot = topRight;
        panel.anchoredPosition = new Vector2(-Padding, -Padding);
        panel.sizeDelta = new Vector2(Width, PanelHeight);

        var panelImage = panelGo.AddComponent<Image>();
        panelImage.sprite = UISprites.RoundedRect;
        panelImage.type = Image.Type.Sliced;
        panelImage.color = PanelColor;
        // Not a raycast target, so the panel does not catch pointer events meant for the map
        // beneath it.
        panelImage.raycastTarget = false;

        // AddComponent on an active object runs OnEnable at once, so the ModeChanged subscription
        // exists before Build. The initial row visibility is applied at the end of Build, because
        // OnEnable only subscribes.
        var view = panelGo.AddComponent<MapLegendView>();
        view.Build(flowColor, youFlowColor, youFlowIncompleteColor, newFlowColor, roleColor);
        return view;
    }

    private void Build(Color flowColor, Color youFlowColor, Color youFlowIncompleteColor,
        Color newFlowColor, Color roleColor)
    {
        // Starts at -14. After the title and the separator it is -47, where the first sample row
        // begins.
        float top = -Padding; // oberste Kante der naechsten Reihe, nach unten negativ

        var title = CreateText("Title", Padding, top, Width - Padding * 2f, TitleHeight, InkColor);
        title.fontSize = TitleFontSize;
        title.fontStyle = FontStyles.Bold;
        title.alignment = TextAlignmentOptions.TopLeft;
        BindLocalized(title, "map_legend_title");
        top -= TitleHeight;

        // The separator is drawn inside the 9-unit gap it is given, 3 units below the current top
        // (at -41 with the default sizes).
        CreateSeparator(top);
        top -= SeparatorSpace;

        // Formeller Flow: durchgezogener Strich
        CreateLineSample("SolidSample", top, flowColor, dashed: false);
        // Sample and text take the same row top. The sample is centred on the row's midline and
        // the text fills the row height with middle-left alignment, so both line up.
        BindLocalized(CreateRowText("SolidText", top, InkColor), "flow_prompt_formal");
        top -= RowHeight;

        // Informeller Flow: gestrichelt
        CreateLineSample("DashedSample", top, flowColor, dashed: true);
        BindLocalized(CreateRowText("DashedText", top, InkColor), "map_legend_informal");
        top -= RowHeight;

        // Rollen-Beschriftung
        var role = CreateText("RoleText", Padding, top, Width - Padding * 2f, RowHeight, roleColor);
        role.fontStyle = FontStyles.Italic;
        BindLocalized(role, "map_legend_role");
        top -= RowHeight;

        // Neuer Flow: durchgezogener Strich in eigener Farbe
        CreateLineSample("NewFlowSample", top, newFlowColor, dashed: false);
        BindLocalized(CreateRowText("NewFlowText", top, InkColor), "map_legend_new_flow");
        top -= RowHeight;

        // Zweizeilige Reihen mit Umbruch; beide Varianten liegen an derselben Stelle.
        float twoLineTop = top;

        // The sample's GameObject is stored so ApplyViewMode can switch the sample and its label
        // together.
        youFlowIncompleteSampleGo = CreateLineSample("YouFlowIncompleteSample", twoLineTop,
            youFlowIncompleteColor, dashed: false, TallRowHeight).gameObject;
        var youIncompleteText = CreateRowText("YouFlowIncompleteText", twoLineTop, InkColor,
            TallRowHeight, wrap: true);
        BindLocalized(youIncompleteText, "map_legend_you_flow_incomplete");
        youFlowIncompleteTextGo = youIncompleteText.gameObject;

        // Uses the same colour as the you-flow incomplete sample, so the two variants differ only
        // in their label.
        innovationFlowIncompleteSampleGo = CreateLineSample("InnovationFlowIncompleteSample", twoLineTop,
            youFlowIncompleteColor, dashed: false, TallRowHeight).gameObject;
        var innovationIncompleteText = CreateRowText("InnovationFlowIncompleteText", twoLineTop, InkColor,
            TallRowHeight, wrap: true);
        BindLocalized(innovationIncompleteText, "map_legend_innovation_flow_incomplete");
        innovationFlowIncompleteTextGo = innovationIncompleteText.gameObject;
        // One tall row height is subtracted for both overlapping variants. The next slot runs from
        // -191 to -239, and adding the bottom padding gives the 253 of PanelHeight.
        top -= TallRowHeight;

        float youFlowBaseline = top;

        youFlowSampleGo = CreateLineSample("YouFlowSample", youFlowBaseline, youFlowColor,
            dashed: false, TallRowHeight).gameObject;
        var youFlowText = CreateRowText("YouFlowText", youFlowBaseline, InkColor, TallRowHeight, wrap: true);
        BindLocalized(youFlowText, "map_legend_you_flow");
        youFlowTextGo = youFlowText.gameObject;

        innovationFlowSampleGo = CreateLineSample("InnovationFlowSample", youFlowBaseline, youFlowColor,
            dashed: false, TallRowHeight).gameObject;
        var innovationFlowText = CreateRowText("InnovationFlowText", youFlowBaseline, InkColor,
            TallRowHeight, wrap: true);
        BindLocalized(innovationFlowText, "map_legend_innovation_flow");
        innovationFlowTextGo = innovationFlowText.gameObject;
        // Applies the visibility for the current mode; later changes arrive through ModeChanged.
        ApplyViewMode(RENRIRENViewController.Mode);
    }

    private void OnEnable()
    {
        // Re-enabling only resubscribes. The rows keep the visibility they had until the next
        // ModeChanged arrives.
        RENRIRENViewController.ModeChanged += ApplyViewMode;
    }

    private void OnDisable()
    {
        RENRIRENViewController.ModeChanged -= ApplyViewMode;
    }

    private void ApplyViewMode(RENRIRENViewMode mode)
    {
        // Impact analysis shows only the you-flow pair and innovation analysis only the innovation
        // pair. In any other mode all eight objects in the two tall slots are hidden. The null
        // checks make a call before Build do nothing.
        bool impactMode = mode == RENRIRENViewMode.ImpactAnalysis;
        if (youFlowIncompleteSampleGo != null) youFlowIncompleteSampleGo.SetActive(impactMode);
        if (youFlowIncompleteTextGo != null) youFlowIncompleteTextGo.SetActive(impactMode);
        if (youFlowSampleGo != null) youFlowSampleGo.SetActive(impactMode);
        if (youFlowTextGo != null) youFlowTextGo.SetActive(impactMode);

        bool innovationMode = mode == RENRIRENViewMode.InnovationAnalysis;
        if (innovationFlowIncompleteSampleGo != null) innovationFlowIncompleteSampleGo.SetActive(innovationMode);
        if (innovationFlowIncompleteTextGo != null) innovationFlowIncompleteTextGo.SetActive(innovationMode);
        if (innovationFlowSampleGo != null) innovationFlowSampleGo.SetActive(innovationMode);
        if (innovationFlowTextGo != null) innovationFlowTextGo.SetActive(innovationMode);
    }

    /// <summary>Dezente horizontale Trennlinie zwischen Titel und Zeichenschluessel.</summary>
    private void CreateSeparator(float top)
    {
        var go = new GameObject("Separator", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(transform, false);
        var topLeft = new Vector2(0f, 1f);
        rt.anchorMin = topLeft;
        rt.anchorMax = topLeft;
        rt.pivot = topLeft;
        rt.anchoredPosition = new Vector2(Padding, top - 3f);
        rt.sizeDelta = new Vector2(Width - Padding * 2f, 1f);

        var image = go.AddComponent<Image>();
        // Black at 15% alpha gives a faint line on the light panel.
        image.color = new Color(0f, 0f, 0f, 0.15f);
        image.raycastTarget = false;
    }

    /// <summary>
    /// Zeichenschluessel-Probe in Linienfarbe; dashed nutzt den Strichel-Shader aus den Resources.
    /// </summary>
    private Image CreateLineSample(string name, float rowTop, Color color, bool dashed, float rowHeight = RowHeight)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(transform, false);
        var topLeft = new Vector2(0f, 1f);
        rt.anchorMin = topLeft;
        rt.anchorMax = topLeft;
        // With the pivot at left-middle, y is the row's vertical centre. For a 24-unit row
        // starting at -47, the 4-unit line is centred at -59; in tall rows it sits 24 below the
        // row top.
        rt.pivot = new Vector2(0f, 0.5f);
        rt.anchoredPosition = new Vector2(Padding, rowTop - rowHeight * 0.5f);
        rt.sizeDelta = new Vector2(SampleWidth, SampleThickness);

        var image = go.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;

        if (!dashed)
        {
            return image;
        }

        // Loaded by path from a Resources folder. If the shader cannot be loaded, the sample stays
        // a plain solid line.
        var shader = Resources.Load<Shader>("shaders/DashedLineShader");
        if (shader == null)
        {
            return image;
        }

        // Only the one dashed sample created in Build reaches this point, so a single field is
        // enough to hold the material for OnDestroy.
        dashMaterial = new Material(shader);
        dashMaterial.SetColor("_MainColor", Color.white);
        dashMaterial.SetFloat("_DashCount", 3f);
        image.material = dashMaterial;
        return image;
    }

    /// <summary>Beschriftung einer Zeichenschlüssel-Zeile rechts der Probe.</summary>
    private TextMeshProUGUI CreateRowText(string name, float rowTop, Color color,
        float rowHeight = RowHeight, bool wrap = false)
    {
        // The label starts 8 units right of the sample: 14 + 32 + 8 = 54, which leaves 260 - 54 -
        // 14 = 192 units of width.
        const float x = Padding + SampleWidth + 8f;
        var text = CreateText(name, x, rowTop, Width - x - Padding, rowHeight, color);
        if (wrap)
        {
            // Replaces CreateText's single-line ellipsis with normal wrapping. With Truncate, text
            // that does not fit the 48-unit height is cut off instead of ending in an ellipsis.
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Truncate;
        }

        return text;
    }

    private TextMeshProUGUI CreateText(string name, float x, float top, float width, float height, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(transform, false);
        var topLeft = new Vector2(0f, 1f);
        rt.anchorMin = topLeft;
        rt.anchorMax = topLeft;
        rt.pivot = topLeft;
        rt.anchoredPosition = new Vector2(x, top);
        rt.sizeDelta = new Vector2(width, height);

        var text = go.AddComponent<TextMeshProUGUI>();
        // The shared style is applied first, so the size, colour, alignment and overflow settings
        // below override whatever it sets for those properties.
        RenrirenTextStyle.Apply(text);
        text.fontSize = TextFontSize;
        text.color = color;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        // The defaults are one line with an ellipsis; CreateRowText overrides them for wrapping
        // rows.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Lokalisierte Texte live binden; die Abmeldung erfolgt in <see cref="OnDestroy"/>.
    /// </summary>
    private void BindLocalized(TMP_Text target, string key)
    {
        // Keys are looked up in the "UI" string table. Adding the handler makes the Localization
        // package fetch the entry and call the handler, and call it again whenever the selected
        // locale changes, so labels follow language switches.
        var localized = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            // The Unity null check keeps a late string change from writing into a text component
            // that has already been destroyed.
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
        // Removing the same delegate instances stops locale changes from reaching this destroyed
        // view; Clear then drops the references.
        foreach (var (localized, handler) in bindings)
        {
            localized.StringChanged -= handler;
        }

        bindings.Clear();

        // Null when no dashed sample was built or when its shader could not be loaded.
        if (dashMaterial != null)
        {
            Destroy(dashMaterial);
        }
    }
}

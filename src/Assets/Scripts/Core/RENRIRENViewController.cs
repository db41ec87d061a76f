/*
 * Keeps a single static view mode for the map screen and switches between the map with its
 * collaborator list and three analysis panels. Awake first fills in missing button and panel
 * references from child objects and the scene. It then caches each button's original colors and
 * label and wires up the clicks, and every enable returns to the map mode. SetMode is the one path
 * for a switch: it stores the static Mode, cancels flow creation outside the map view, recolors
 * the buttons, toggles the panels and finally raises ModeChanged. Each analysis panel is created
 * once, on first use, beside the collaborator panel, and is afterwards only shown or hidden.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Schaltet zwischen der normalen Map-Ansicht und den Analyseansichten (Wertaustausch-, Wirkungs- und
/// Innovationsanalyse) um.
///
/// * Map → die Kollaborateurs-Liste (CollabPanel) wird neben der Map angezeigt.
/// * Analyseansichten → das Map-Panel bleibt sichtbar, der Kollaborateurs-Panel wird ausgeblendet und das
///   Panel der jeweiligen Analyse wird beim ersten Bedarf unter demselben Elternelement wie der
///   Kollaborateurs-Panel erzeugt und anschließend nur noch ein- bzw. ausgeblendet.
/// </summary>
public class RENRIRENViewController : MonoBehaviour
{
    /// <summary>
    /// ResolveReferences fills any empty button slot with the button at that slot's position among
    /// the buttons below this object. A slot that is still empty afterwards only produces a warning
    /// in Awake.
    /// </summary>
    [Header("Navigator-Buttons")]
    [Tooltip("Erster Button: zeigt Map + Kollaborateurs-Liste. Leer = erster Button unterhalb dieses Objekts.")]
    [SerializeField] private Button mapButton;
    [Tooltip("Zweiter Button: zeigt Map + Quellen/Senken. Leer = zweiter Button unterhalb dieses Objekts.")]
    [SerializeField] private Button exchangeButton;
    [Tooltip("Dritter Button: zeigt Map + leeres Panel (Wirkungsanalyse). Leer = dritter Button unterhalb dieses Objekts, falls die Szene schon einen hat.")]
    [SerializeField] private Button impactButton;
    [Tooltip("Vierter Button: zeigt Map + leeres Panel (Innovationsanalyse). Leer = vierter Button unterhalb dieses Objekts, falls die Szene schon einen hat.")]
    [SerializeField] private Button innovationButton;

    /// <summary>Die aktuell aktive Instanz des Controllers.</summary>
    public static RENRIRENViewController Instance { get; private set; }

    /// <summary>Die gerade aktive Ansicht.</summary>
    public static RENRIRENViewMode Mode { get; private set; } = RENRIRENViewMode.Map;

    /// <summary>Wird gemeldet, sobald die Ansicht wechselt.</summary>
    public static event Action<RENRIRENViewMode> ModeChanged;

    /// <summary>Ob die Map bearbeitet werden darf; das ist nur in der Map-Ansicht der Fall.</summary>
    public static bool MapEditingAllowed => Mode == RENRIRENViewMode.Map;

    #region Panels

    /// <summary>
    /// Both panels may be left empty here. ResolveReferences then uses the GameObject of the first
    /// MapController or CollabListView found in the scene, inactive ones included.
    /// </summary>
    [Header("Panels")]
    [Tooltip("Das Map-Panel. Wird in allen Ansichten gezeigt. Leer = wird über den MapController gesucht.")]
    [SerializeField] private GameObject mapPanel;
    [Tooltip("Die Kollaborateurs-Liste neben der Map. Leer = wird über die CollabListView gesucht.")]
    [SerializeField] private GameObject collabPanel;

    #endregion

    #region Button-Hervorhebung

    /// <summary>
    /// The active view's button gets activeButtonColor for its normal and selected states, plus
    /// lighter and darker variants for hover and press. Its label gets activeLabelColor.
    /// </summary>
    [Header("Hervorhebung der aktiven Ansicht")]
    [Tooltip("Farbe des Buttons der gerade gezeigten Ansicht.")]
    [SerializeField] private Color activeButtonColor = new Color(0.20f, 0.55f, 0.90f);
    [Tooltip("Schriftfarbe im Button der gerade gezeigten Ansicht.")]
    [SerializeField] private Color activeLabelColor = Color.white;

    /// <summary>
    /// CacheButtonAppearance captures the original color blocks and label colors once, before any
    /// highlight is applied. ApplyButtonState restores exactly these when a button loses the active
    /// state. For a missing button they keep their default values.
    /// </summary>
    private ColorBlock mapButtonColors;
    private ColorBlock exchangeButtonColors;
    private ColorBlock impactButtonColors;
    private ColorBlock innovationButtonColors;
    private Color mapLabelColor;
    private Color exchangeLabelColor;
    private Color impactLabelColor;
    private Color innovationLabelColor;
    /// <summary>
    /// The first TMP_Text below each button, inactive children included. It may be null, in which
    /// case only the button colors change.
    /// </summary>
    private TMP_Text mapLabel;
    private TMP_Text exchangeLabel;
    private TMP_Text impactLabel;
    private TMP_Text innovationLabel;

    #endregion

    /// <summary>
    /// These panels are null until the first switch into their mode. They stay null while no
    /// collaborator panel with a parent exists to place them beside.
    /// </summary>
    private SourceSinkPanelView sourceSinkPanel;
    private ImpactEmptyPanelView impactPanel;
    private InnovationEmptyPanelView innovationPanel;

    #region Lifecycle

    /// <summary>
    /// Unity calls Awake before the first OnEnable, so references and original button colors are in
    /// place before OnEnable calls SetMode for the first time.
    /// </summary>
    private void Awake()
    {
        // A later Awake of another instance overwrites this value. OnDestroy clears it only if it
        // still points to this instance.
        Instance = this;

        // This must run before CacheButtonAppearance, because buttons filled in here would
        // otherwise have no cached colors or labels.
        ResolveReferences();
        CacheButtonAppearance();

        // A missing button is not treated as an error: its listener is skipped and only a warning
        // is logged. The mode stays reachable through the public Show methods.
        if (mapButton != null)
            mapButton.onClick.AddListener(ShowMap);
        else
            Debug.LogWarning("[RENRIRENView] Kein Map-Button gefunden – die Ansicht lässt sich nicht umschalten.");

        if (exchangeButton != null)
            exchangeButton.onClick.AddListener(ShowExchangeAnalysis);
        else
            Debug.LogWarning("[RENRIRENView] Kein Button für die Wertaustauschanalyse gefunden.");

        if (impactButton != null)
            impactButton.onClick.AddListener(ShowImpactAnalysis);
        else
            Debug.LogWarning("[RENRIRENView] Kein dritter Button (Wirkungsanalyse) in der Szene – die Ansicht bleibt bis dahin nur über Code (ShowImpactAnalysis) erreichbar.");

        if (innovationButton != null)
            innovationButton.onClick.AddListener(ShowInnovationAnalysis);
        else
            Debug.LogWarning("[RENRIRENView] Kein vierter Button (Innovationsanalyse) in der Szene – die Ansicht bleibt bis dahin nur über Code (ShowInnovationAnalysis) erreichbar.");
    }

    /// <summary>
    /// Each time the object is enabled, including after a disable, the view falls back to the map
    /// and ModeChanged is raised.
    /// </summary>
    private void OnEnable() => SetMode(RENRIRENViewMode.Map);

    /// <summary>
    /// Removes the listeners added in Awake from every button that is non-null at this point.
    /// </summary>
    private void OnDestroy()
    {
        if (mapButton != null)
            mapButton.onClick.RemoveListener(ShowMap);

        if (exchangeButton != null)
            exchangeButton.onClick.RemoveListener(ShowExchangeAnalysis);

        if (impactButton != null)
            impactButton.onClick.RemoveListener(ShowImpactAnalysis);

        if (innovationButton != null)
            innovationButton.onClick.RemoveListener(ShowInnovationAnalysis);

        if (Instance == this)
            Instance = null;

        // Resets the static mode so MapEditingAllowed returns true once the controller is gone.
        // ModeChanged is not raised for this reset.
        Mode = RENRIRENViewMode.Map;
    }

    #endregion

    #region Public API

    /// <summary>Zeigt die normale Map-Ansicht mit der Kollaborateurs-Liste.</summary>
    public void ShowMap() => SetMode(RENRIRENViewMode.Map);

    /// <summary>Zeigt die Map mit dem Source/Sink-Panel an der Stelle der Kollaborateurs-Liste.</summary>
    public void ShowExchangeAnalysis() => SetMode(RENRIRENViewMode.ExchangeAnalysis);

    /// <summary>Zeigt die Map mit dem leeren Panel der Wirkungsanalyse an der Stelle der Kollaborateurs-Liste. Noch ohne Inhalt.</summary>
    public void ShowImpactAnalysis() => SetMode(RENRIRENViewMode.ImpactAnalysis);

    /// <summary>Zeigt die Map mit dem leeren Panel der Innovationsanalyse an der Stelle der Kollaborateurs-Liste. Noch ohne Inhalt.</summary>
    public void ShowInnovationAnalysis() => SetMode(RENRIRENViewMode.InnovationAnalysis);

    /// <summary>Schaltet auf die angegebene Ansicht um. Darf von außen aufgerufen werden.</summary>
    public void SetMode(RENRIRENViewMode mode)
    {
        // Mode is stored before any other step, so code called from here, such as
        // CancelFlowCreation, already sees the new mode. There is no check for an unchanged mode,
        // so calling with the current mode runs every step again, including Rebuild.
        Mode = mode;

        // In den Analysemodi wird eine offene Flusserstellung auf der Map abgebrochen.
        if (mode != RENRIRENViewMode.Map)
            MapController.Instance?.CancelFlowCreation();

        HighlightActiveButton(mode);

        // Das Map-Panel bleibt in allen Ansichten sichtbar; es wird nur wieder eingeblendet, falls etwas
        // anderes es ausgeblendet hat.
        if (mapPanel != null && !mapPanel.activeSelf)
            mapPanel.SetActive(true);

        // Der Kollaborateurs-Panel ist nur in der Map-Ansicht aktiv.
        if (collabPanel != null)
            collabPanel.SetActive(mode == RENRIRENViewMode.Map);

        // Source/Sink-Panel unter demselben Elternelement erzeugen, an dem der Kollaborateurs-Panel liegt.
        if (mode == RENRIRENViewMode.ExchangeAnalysis)
        {
            // The panel is created only on first use. If creation fails for lack of a placed
            // collaborator panel, the null check skips activation while the mode still changes.
            EnsureSourceSinkPanel();
            if (sourceSinkPanel != null)
            {
                sourceSinkPanel.gameObject.SetActive(true);
                // Rebuild is called on every switch into the exchange analysis, not only right
                // after the panel is created.
                sourceSinkPanel.Rebuild();
            }
        }
        else if (sourceSinkPanel != null)
        {
            // The else branches touch only panels that already exist, so a panel never created
            // needs no hiding.
            sourceSinkPanel.gameObject.SetActive(false);
        }

        // Leeres Panel der Wirkungsanalyse.
        if (mode == RENRIRENViewMode.ImpactAnalysis)
        {
            EnsureImpactPanel();
            if (impactPanel != null)
                impactPanel.gameObject.SetActive(true);
        }
        else if (impactPanel != null)
        {
            impactPanel.gameObject.SetActive(false);
        }

        // Leeres Panel der Innovationsanalyse.
        if (mode == RENRIRENViewMode.InnovationAnalysis)
        {
            EnsureInnovationPanel();
            if (innovationPanel != null)
                innovationPanel.gameObject.SetActive(true);
        }
        else if (innovationPanel != null)
        {
            innovationPanel.gameObject.SetActive(false);
        }

        // Raised last, when buttons and panels already reflect the new mode. The event is static,
        // so its subscriptions are not tied to this instance.
        ModeChanged?.Invoke(mode);
    }

    #endregion

    #region Buttons

    /// <summary>Merkt sich den Original-Farbblock je Button; sonst würde die Hervorhebung nach dem
    /// zweiten Toggle den bereits veränderten Ausgangszustand für den Rückweg festhalten.</summary>
    private void CacheButtonAppearance()
    {
        // The label color is read before RenrirenTextStyle.Apply runs on the label, so the cached
        // value is the color from before that call.
        if (mapButton != null)
        {
            mapButtonColors = mapButton.colors;
            mapLabel = mapButton.GetComponentInChildren<TMP_Text>(true);
            if (mapLabel != null) mapLabelColor = mapLabel.color;
            RenrirenTextStyle.Apply(mapLabel);
        }

        if (exchangeButton != null)
        {
            exchangeButtonColors = exchangeButton.colors;
            exchangeLabel = exchangeButton.GetComponentInChildren<TMP_Text>(true);
            if (exchangeLabel != null) exchangeLabelColor = exchangeLabel.color;
            RenrirenTextStyle.Apply(exchangeLabel);
        }

        if (impactButton != null)
        {
            impactButtonColors = impactButton.colors;
            impactLabel = impactButton.GetComponentInChildren<TMP_Text>(true);
            if (impactLabel != null) impactLabelColor = impactLabel.color;
            RenrirenTextStyle.Apply(impactLabel);
        }

        if (innovationButton != null)
        {
            innovationButtonColors = innovationButton.colors;
            innovationLabel = innovationButton.GetComponentInChildren<TMP_Text>(true);
            if (innovationLabel != null) innovationLabelColor = innovationLabel.color;
            RenrirenTextStyle.Apply(innovationLabel);
        }
    }

    private void HighlightActiveButton(RENRIRENViewMode mode)
    {
        // Each call passes true only for its own mode, so at most one button is highlighted and
        // the other existing buttons are reset to their cached colors.
        ApplyButtonState(mapButton, mapLabel, mapButtonColors, mapLabelColor, mode == RENRIRENViewMode.Map);
        ApplyButtonState(exchangeButton, exchangeLabel, exchangeButtonColors, exchangeLabelColor, mode == RENRIRENViewMode.ExchangeAnalysis);
        ApplyButtonState(impactButton, impactLabel, impactButtonColors, impactLabelColor, mode == RENRIRENViewMode.ImpactAnalysis);
        ApplyButtonState(innovationButton, innovationLabel, innovationButtonColors, innovationLabelColor, mode == RENRIRENViewMode.InnovationAnalysis);
    }

    /// <summary>
    /// Active buttons get a modified copy of the cached block; inactive ones get the cached block
    /// and label color back unchanged. That way, toggling back and forth never drifts from the
    /// original look.
    /// </summary>
    private void ApplyButtonState(Button button, TMP_Text label, ColorBlock original, Color originalLabelColor, bool active)
    {
        if (button == null) return;

        if (active)
        {
            // ColorBlock is a struct, so this is a copy and the cached original stays unchanged
            // for later resets.
            ColorBlock highlighted = original;
            highlighted.normalColor = activeButtonColor;
            highlighted.selectedColor = activeButtonColor;
            // With the default blue (0.20, 0.55, 0.90) and t = 0.15, hover becomes (0.32, 0.6175,
            // 0.915) and press (0.17, 0.4675, 0.765).
            highlighted.highlightedColor = Color.Lerp(activeButtonColor, Color.white, 0.15f);
            highlighted.pressedColor = Color.Lerp(activeButtonColor, Color.black, 0.15f);
            button.colors = highlighted;

            if (label != null) label.color = activeLabelColor;
        }
        else
        {
            button.colors = original;
            if (label != null) label.color = originalLabelColor;
        }
    }

    #endregion

    #region Source/Sink-Panel

    /// <summary>
    /// The early return on an existing panel limits creation to once. The collaborator panel must
    /// exist and have a parent; that parent becomes the new panel's parent, and the collaborator
    /// panel is passed as the reference position.
    /// </summary>
    private void EnsureSourceSinkPanel()
    {
        if (sourceSinkPanel != null) return;

        // The as-cast yields null when the collaborator panel's transform is not a RectTransform,
        // which then takes the warning path.
        RectTransform insertAfter = collabPanel != null ? collabPanel.transform as RectTransform : null;
        if (insertAfter == null || insertAfter.parent == null)
        {
            // Ohne Kollaborateurs-Panel mit Elternelement steht kein eindeutiger Ort zur Verfügung.
            Debug.LogWarning("[RENRIRENView] Kein Kollaborateurs-Panel gefunden – Quellen/Senken können nicht platziert werden.");
            return;
        }

        sourceSinkPanel = SourceSinkPanelView.Create((RectTransform)insertAfter.parent, insertAfter);
    }

    #endregion

    #region Impact-Panel

    /// <summary>
    /// Follows the same placement rules as EnsureSourceSinkPanel. Because the field stays null, the
    /// warning repeats on every switch into this mode while placement is impossible.
    /// </summary>
    private void EnsureImpactPanel()
    {
        if (impactPanel != null) return;

        RectTransform insertAfter = collabPanel != null ? collabPanel.transform as RectTransform : null;
        if (insertAfter == null || insertAfter.parent == null)
        {
            Debug.LogWarning("[RENRIRENView] Kein Kollaborateurs-Panel gefunden – das leere Panel der Wirkungsanalyse kann nicht platziert werden.");
            return;
        }

        impactPanel = ImpactEmptyPanelView.Create((RectTransform)insertAfter.parent, insertAfter);
    }

    #endregion

    #region Innovation-Panel

    /// <summary>
    /// Follows the same placement rules and repeated warning as EnsureImpactPanel, for the
    /// innovation analysis panel.
    /// </summary>
    private void EnsureInnovationPanel()
    {
        if (innovationPanel != null) return;

        RectTransform insertAfter = collabPanel != null ? collabPanel.transform as RectTransform : null;
        if (insertAfter == null || insertAfter.parent == null)
        {
            Debug.LogWarning("[RENRIRENView] Kein Kollaborateurs-Panel gefunden – das leere Panel der Innovationsanalyse kann nicht platziert werden.");
            return;
        }

        innovationPanel = InnovationEmptyPanelView.Create((RectTransform)insertAfter.parent, insertAfter);
    }

    #endregion

    #region Reference resolution

    /// <summary>Ergänzt fehlende Buttons aus den Kindobjekten und fehlende Panels aus der Szene.</summary>
    private void ResolveReferences()
    {
        // The child scan runs only when at least one button slot is empty, and it includes
        // inactive children in hierarchy order. Each empty slot takes the button at its own index,
        // whichever other slots are already filled. For example, with three child buttons and all
        // slots empty, the first three are assigned and innovationButton stays null.
        if (mapButton == null || exchangeButton == null || impactButton == null || innovationButton == null)
        {
            Button[] buttons = GetComponentsInChildren<Button>(true);
            if (mapButton == null && buttons.Length > 0)
                mapButton = buttons[0];
            if (exchangeButton == null && buttons.Length > 1)
                exchangeButton = buttons[1];
            if (impactButton == null && buttons.Length > 2)
                impactButton = buttons[2];
            if (innovationButton == null && buttons.Length > 3)
                innovationButton = buttons[3];
        }

        if (collabPanel == null)
        {
            // FindObjectsSortMode.None returns objects in no guaranteed order. So with several
            // CollabListViews, which one becomes collabPanel is not defined, and the same holds
            // for MapController below.
            CollabListView[] views = FindObjectsByType<CollabListView>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (views.Length > 0)
                collabPanel = views[0].gameObject;
        }

        if (mapPanel == null)
        {
            MapController[] controllers = FindObjectsByType<MapController>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (controllers.Length > 0)
                mapPanel = controllers[0].gameObject;
        }
    }

    #endregion
}

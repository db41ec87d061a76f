/*
 * Builds a read-only summary of one flow's impact answers as a list of cards, one per question
 * from ImpactQuestionData, in two parallel views: one docked onto the ImpactEmptyPanelView and one
 * full-screen on its own overlay canvas. Show creates a single instance on first use; its Build
 * constructs both view hierarchies once, hidden. Rebuild then fills both views with new cards for
 * the requested flow, reading ratings and free-text answers from RENRIRENManager. Update switches
 * between the two views on TAB and refits the full dialog, and the mouse wheel pages one card at a
 * time through ScrollToCard. Clicking a card opens ImpactFlowPrompt at that question, and Close
 * hides both views and raises Closed if one was visible.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// Flow-weite Auswertung der Antworten eines Wirkung-Quadranten.
/// Listet jede Impact-Frage mit der Freitextantwort darunter; Klick auf eine
/// Frage öffnet das Bearbeitungsfenster ImpactFlowPrompt für genau diese Frage.
///
/// Designentscheidungen:
/// - Die angedockte Ansicht liegt gestreckt über dem Quadranten
///   ImpactEmptyPanelView (TAB wechselt zur vollflächigen Ansicht).
/// - Singleton: die Ansicht gehört nicht zu einer einzelnen Visualisierung,
///   sondern zum Impact-Quadranten der Karte. Der Aufrufer wird damit entkoppelt.
///
/// Layout (angelehnt an <see cref="ImpactFlowPrompt"/>):
///
/// <code>
///   ┌────────────────────────── ▸ Panel
///   │ ▸ Dialog (DialogColor)
///   │    ▸ Title: Flow-Anzeigename
///   │    ▸ Viewport (RectMask2D)
///   │       └ Content (VerticalLayoutGroup spacing=12)
///   │          └ Card (Image · Rounded, AccentBar links,
///   │             Padding 12, spacing=8, ContentSizeFitter.vertical=PreferredSize)
///   │             ├ Frage (statisch, RaycastTarget=false)
///   │             ├ RatingChip (FontStyle Bold, RatingLabelColor)
///   │             └ AnswerBox (Sub-Container AnswerBoxColor)
///   │   └ Scrollbar (rechts)
///   │    ▸ CloseButton: [ close ]
/// </code>
/// </summary>
public class ImpactFlowReviewPrompt : MonoBehaviour
{
    /// <summary>
    /// Shared instance created by Show and cleared in OnDestroy; every static entry point checks it
    /// for null first, so Close and IsOpen do nothing before the first Show.
    /// </summary>
    static ImpactFlowReviewPrompt instance;
    /// <summary>
    /// Localized label placed before each rating option; it stays empty until the callback in
    /// BindRatingPrefix first delivers a value, and that callback rebuilds any open view.
    /// </summary>
    string ratingPrefix = "";
    /// <summary>
    /// Flow last passed to Rebuild, kept so a locale change can rebuild the same flow without the
    /// caller.
    /// </summary>
    Guid currentFlowId;
    /// <summary>
    /// Every localized string this instance subscribes to, paired with its handler, so OnDestroy
    /// can remove exactly the delegates it added.
    /// </summary>
    readonly List<(LocalizedString entry, LocalizedString.ChangeHandler handler)> bindings = new();

    static readonly Color OverlayColor = new(0f, 0f, 0f, 0.6f);
    static readonly Color DialogColor = new(1f, 1f, 1f, 0.98f);
    static readonly Color CloseColor = new(0.2f, 0.55f, 0.9f);
    static readonly Color InkColor = new(0.13f, 0.15f, 0.19f);
    static readonly Color RatingLabelColor = new(0.16f, 0.50f, 0.86f);
    static readonly Color ScrollbarTrackColor = new(0f, 0f, 0f, 0.08f);
    static readonly Color ScrollbarHandleColor = new(0.6f, 0.6f, 0.6f, 0.9f);
    static readonly Color CardColorEven = new(0.96f, 0.965f, 0.985f);
    static readonly Color CardColorOdd = new(0.925f, 0.935f, 0.965f);
    static readonly Color AnswerBoxColor = new(0.995f, 0.995f, 0.998f);
    static readonly Color RatingChipBackgroundColor = new(0.88f, 0.92f, 0.98f);

    static readonly Vector2 CloseButtonSize = new(140, 32);

    // Vollflächige Ansicht (TAB vom Map-Frame aus).
    static readonly Vector2 FullDialogSize = new(900, 1040);
    /// <summary>
    /// Full-view geometry is in dialog-local units around the dialog centre: the 792-wide viewport
    /// shifted by -14 spans x from -410 to 382, and the 18-wide scrollbar at x 397 spans 388 to
    /// 406, leaving a 6-unit gap; both are 880 tall inside the 1040-tall dialog.
    /// </summary>
    static readonly Vector2 FullViewportSize = new(792, 880);
    static readonly Vector2 FullViewportPosition = new(-14, 0);
    static readonly Vector2 FullScrollbarSize = new(18, 880);
    static readonly Vector2 FullScrollbarPosition = new(397, 0);
    static readonly Vector2 FullCloseButtonSize = new(200, 50);

    /// <summary>
    /// Width of the left accent strip; it lies inside the card's left padding of CardPaddingX, so
    /// text starting at 12 never overlaps the 6-unit bar.
    /// </summary>
    const float AccentBarWidth = 6f;
    const float RatingChipHeight = 32f;
    const int CardPaddingX = 12;
    const int CardPaddingY = 12;
    const float CardSpacing = 8f;
    const float CardGap = 12f;
    /// <summary>
    /// The docked viewport insets of 54 and 64 used below come from these values: PanelPadding plus
    /// HeaderHeight or FooterHeight plus SectionSpacing (14 + 30 + 10 and 14 + 40 + 10).
    /// </summary>
    const float PanelPadding = 14f;
    const float HeaderHeight = 30f;
    const float FooterHeight = 40f;
    const float SectionSpacing = 10f;
    const float ScrollbarWidth = 14f;

    /// <summary>
    /// Eine Ansicht der Auswertung: angedockt (über dem Impact-Panel)
    /// oder vollflächig (Vollbild/TAB).
    /// Beide sind voneinander unabhängige Instanzen desselben Stils.
    /// </summary>
    class ReviewView
    {
        /// <summary>
        /// Top object of the view; null for the docked view when no ImpactEmptyPanelView exists,
        /// which every caller checks before use.
        /// </summary>
        public GameObject root;
        /// <summary>
        /// Only set for the full view, where Update passes it to RenrirenScreenFit.Fit each frame
        /// while that view is shown.
        /// </summary>
        public RectTransform dialogRect;
        /// <summary>
        /// Parent of all cards; RebuildView destroys and regenerates its children on each rebuild.
        /// </summary>
        public RectTransform content;
        public ScrollRect scrollRect;
        public TextMeshProUGUI titleText;
        /// <summary>Für die kartenweise Mausrad-Navigation.</summary>
        public readonly List<RectTransform> cardRects = new();
        /// <summary>
        /// Index of the card last paged to; RebuildView resets it to 0 and only ScrollToCard
        /// changes it, so dragging the scrollbar leaves it unchanged.
        /// </summary>
        public int currentCardIndex;
    }

    /// <summary>
    /// Both views are built once in Build and reused for every flow; only their card lists change.
    /// </summary>
    ReviewView docked;
    ReviewView full;
    /// <summary>
    /// true = vollflächige Ansicht, false = angedockte Ansicht.
    /// </summary>
    bool showingFull;

    /// <summary>Wird ausgelöst, wenn eine geöffnete Auswertung geschlossen wird.</summary>
    public static event Action Closed;

    /// <summary>
    /// Öffnet die vollflächige Auswertung des Flows.
    /// Erstellt bei Bedarf die Singleton-Instanz.
    /// </summary>
    public static void Show(Guid flowId)
    {
        // The first Show builds the canvas and both views, and later calls reuse them.
        if (instance == null)
            instance = CreateInstance();

        // Rebuild runs before the view switch so the view appears with the new flow's cards
        // already in place; Show always opens the full view, and TAB switches to the docked one
        // afterwards.
        instance.Rebuild(flowId);
        instance.SetShowingFull(true);
    }

    public static void Close()
    {
        if (instance == null) return;

        // IsOpen is read before hiding, since afterwards it is always false; Closed therefore
        // fires only when a view was actually visible, and a second Close raises nothing.
        bool wasOpen = IsOpen;

        if (instance.docked?.root != null) instance.docked.root.SetActive(false);
        if (instance.full?.root != null) instance.full.root.SetActive(false);

        if (wasOpen)
            Closed?.Invoke();
    }

    /// <summary>
    /// True when the instance exists and either view's root is active itself; activeSelf ignores
    /// whether parents, such as the impact panel, are active.
    /// </summary>
    public static bool IsOpen =>
        instance != null &&
        ((instance.docked?.root != null && instance.docked.root.activeSelf) ||
         (instance.full?.root != null && instance.full.root.activeSelf));

    // ------------------------------------------------------------- Unity

    void Update()
    {
        // No work while both views are hidden, so TAB is only handled while the review is open.
        if (!IsOpen) return;

        // Only the full view is refitted each frame; the docked view is stretched over the impact
        // panel and follows that panel's rect.
        if (showingFull && full?.dialogRect != null)
            RenrirenScreenFit.Fit(full.dialogRect, FullDialogSize);

        // TAB flips views; when no docked view exists SetShowingFull keeps the full view, so TAB
        // then has no visible effect.
        if (Input.GetKeyDown(KeyCode.Tab))
            SetShowingFull(!showingFull);
    }

    bool DockedAvailable => docked?.root != null;

    void SetShowingFull(bool value)
    {
        // The full view is forced whenever docking is impossible: SetShowingFull(false) without a
        // docked root still leaves showingFull true and the full view active.
        showingFull = value || !DockedAvailable;

        // Exactly one view ends up active: the docked root gets the inverse of showingFull and the
        // full root gets showingFull.
        if (DockedAvailable)
            docked.root.SetActive(!showingFull);

        if (full?.root != null)
            full.root.SetActive(showingFull);
    }

    void Rebuild(Guid flowId)
    {
        currentFlowId = flowId;
        // Question data is loaded once per rebuild and shared by both views, so both show the same
        // questions in the same order.
        ImpactQuestionData data = ImpactQuestionData.Load();
        // Both views are rebuilt, not just the visible one, so a TAB switch shows current content
        // without another rebuild.
        RebuildView(docked, flowId, data);
        RebuildView(full, flowId, data);
    }

    void RebuildView(ReviewView view, Guid flowId, ImpactQuestionData data)
    {
        // Skips the docked view when it was never attached; both builders set content alongside
        // root.
        if (view?.root == null) return;

        // The title falls back to an empty string when there is no manager or it returns null.
        if (view.titleText != null)
            view.titleText.text = RENRIRENManager.Instance?.GetFlowLabel(flowId) ?? string.Empty;

        // Children are iterated backwards and detached before Destroy, because Destroy only takes
        // effect at the end of the frame; still attached, the old cards would count in the
        // immediate layout rebuild below.
        for (int i = view.content.childCount - 1; i >= 0; i--)
        {
            Transform child = view.content.GetChild(i);
            child.SetParent(null, false);
            Destroy(child.gameObject);
        }

        // cardRects is refilled in step with the new cards, so card indices match question
        // indices.
        view.cardRects.Clear();

        // One card per question, in data order; card i stands for question i, and that index is
        // also what the manager and ImpactFlowPrompt receive.
        for (int i = 0; i < data.Count; i++)
            BuildQuestionCard(view, i, data[i], flowId);

        // Forcing layout now gives the content and cards real sizes in this frame, which
        // ScrollToCard reads when the wheel is used right after a rebuild.
        LayoutRebuilder.ForceRebuildLayoutImmediate(view.content);

        // A rebuild always starts at the first card, scrolled to the top, since a normalized
        // position of 1 is the top of the content.
        view.currentCardIndex = 0;
        if (view.scrollRect != null)
            view.scrollRect.verticalNormalizedPosition = 1f;
    }

    void BuildQuestionCard(ReviewView view, int index, ImpactQuestion question, Guid flowId)
    {
        // Left and right padding are both CardPaddingX; the card's height follows its children
        // through the container's ContentSizeFitter.
        RectTransform card = CreateAutoSizingContainer("Card", view.content,
            CardPaddingX, CardPaddingX, CardPaddingY, spacing: CardSpacing);
        view.cardRects.Add(card);

        Image cardImage = card.gameObject.AddComponent<Image>();
        cardImage.sprite = UISprites.RoundedRect;
        cardImage.type = Image.Type.Sliced;
        // Shades alternate by question index: indices 0, 2, 4 get CardColorEven and 1, 3, 5 get
        // CardColorOdd.
        cardImage.color = index % 2 == 0 ? CardColorEven : CardColorOdd;
        // The card image must be a raycast target for CardClickRelay to receive clicks; every
        // child below disables raycasts, so clicks on text still land on the card.
        cardImage.raycastTarget = true;

        // Der Klick springt direkt zur passenden Frage im Bearbeitungsfenster.
        card.gameObject.AddComponent<CardClickRelay>().onLeftClick =
            () => ImpactFlowPrompt.Show(flowId, index);

        // The accent bar is added first but excluded from layout, so the question text is still
        // the first laid-out child.
        BuildAccentBar(card);
        TextMeshProUGUI questionText = CreateCardText(card, InkColor, fontSize: 17f);
        questionText.fontStyle = FontStyles.Bold;
        // Numbering is one-based for display: question index 0 is shown as 1.
        questionText.text = $"{index + 1}. {question.Body}";

        // A rating shows as a chip only if the question RequiresRating and the stored string
        // parses as an index into Options. With three options, "2" shows Options[2], while "3",
        // "-1", an empty string or non-numeric text show no chip.
        string ratingValue = RENRIRENManager.Instance?.GetImpactRating(flowId, index) ?? string.Empty;
        int rating;
        if (question.RequiresRating && int.TryParse(ratingValue, out rating) &&
            question.Options != null &&
            rating >= 0 && rating < question.Options.Length)
        {
            BuildRatingChip(card, question.Options[rating]);
        }

        // Free text is optional: a null, empty or whitespace-only answer adds no answer box, so a
        // card can hold just the question and possibly a chip.
        string answerText = RENRIRENManager.Instance?.GetImpactText(flowId, index) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(answerText))
            BuildAnswerBox(card, answerText);
    }

    /// <summary>
    /// Stretches vertically along the card's left edge with a fixed width; ignoreLayout stops the
    /// card's VerticalLayoutGroup from sizing or stacking it, so it spans the card's full height
    /// including padding.
    /// </summary>
    static void BuildAccentBar(RectTransform card)
    {
        var go = new GameObject("AccentBar", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(card, false);
        rt.anchorMin = new Vector2(0f, 0f);
        rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(AccentBarWidth, 0f);

        var image = go.AddComponent<Image>();
        image.color = RatingLabelColor;
        image.raycastTarget = false;

        var le = go.AddComponent<LayoutElement>();
        le.ignoreLayout = true;
    }

    void BuildRatingChip(RectTransform card, string optionLabel)
    {
        var chip = new GameObject("RatingChip", typeof(RectTransform));
        chip.transform.SetParent(card, false);

        // Pins the chip to RatingChipHeight within the card's layout, which controls child
        // heights.
        var le = chip.AddComponent<LayoutElement>();
        le.minHeight = RatingChipHeight;
        le.preferredHeight = RatingChipHeight;

        var image = chip.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = RatingChipBackgroundColor;
        image.raycastTarget = false;

        var labelGo = new GameObject("Label", typeof(RectTransform));
        var labelRt = labelGo.GetComponent<RectTransform>();
        labelRt.SetParent(chip.transform, false);
        labelRt.anchorMin = Vector2.zero;
        labelRt.anchorMax = Vector2.one;
        // The label fills the chip minus 10 units on each side (SectionSpacing on the left, a
        // literal 10 on the right); it is single-line with an ellipsis, so a long option never
        // grows the chip.
        labelRt.offsetMin = new Vector2(SectionSpacing, 0f);
        labelRt.offsetMax = new Vector2(-10f, 0f);

        var label = labelGo.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(label);
        label.fontSize = 15f;
        label.color = RatingLabelColor;
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.Left;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.raycastTarget = false;
        // Built from the current ratingPrefix; a prefix "Rating" and option "High" give "Rating:
        // High".
        label.text = ratingPrefix + ": " + optionLabel;
    }

    void BuildAnswerBox(RectTransform card, string answerText)
    {
        // Nested auto-sizing container with 10 left and right, 8 top and bottom, and 4 spacing;
        // its height follows the wrapped answer text, and the card grows with it.
        RectTransform answerBox = CreateAutoSizingContainer("AnswerBox", card, 10, 10, 8, 4f);

        var image = answerBox.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = AnswerBoxColor;
        image.raycastTarget = false;

        TextMeshProUGUI label = CreateCardText(answerBox, InkColor, fontSize: 15f);
        label.fontStyle = FontStyles.Italic;
        label.text = answerText;
    }

    /// <summary>
    /// Shared text factory for card content: wrapping is on and the size is left to the parent
    /// layout, so long questions and answers wrap to the card width and increase its height.
    /// </summary>
    TextMeshProUGUI CreateCardText(Transform parent, Color color, float fontSize)
    {
        var go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);

        var label = go.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(label);
        label.fontSize = fontSize;
        label.color = color;
        label.textWrappingMode = TextWrappingModes.Normal;
        label.alignment = TextAlignmentOptions.TopLeft;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// VerticalLayoutGroup-Container, der seine Preferred-Höhe aus seinem Inhalt
    /// bezieht (ContentSizeFitter, vertikal PreferredSize).
    /// </summary>
    static RectTransform CreateAutoSizingContainer(string name, Transform parent,
        int paddingX, int paddingXRight, int paddingY, float spacing)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);

        // paddingX is the left padding, paddingXRight the right one, and paddingY is used for both
        // top and bottom.
        var layout = go.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(paddingX, paddingXRight, paddingY, paddingY);
        layout.spacing = spacing;
        layout.childAlignment = TextAnchor.UpperLeft;
        // The group sizes its children: full width, preferred height and no extra vertical
        // expansion, so stacked items keep their natural heights.
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        var fitter = go.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        return rt;
    }

    // ---------------------------------------------------------- Aufbau

    static ImpactFlowReviewPrompt CreateInstance()
    {
        // The full view gets its own overlay canvas; the docked view is parented into the impact
        // panel and so renders with that panel, not with this canvas.
        var canvasObject = new GameObject("ImpactFlowReviewPromptCanvas", typeof(RectTransform));
        var canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sort order 95 draws this canvas above overlay canvases with a lower sorting order.
        canvas.sortingOrder = 95;

        var scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Matching 0.5 between width and height against 1920 x 1080 scales the 900 x 1040 dialog
        // with the screen; at exactly 1920 x 1080 one unit is one pixel.
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;

        canvasObject.AddComponent<GraphicRaycaster>();

        // The component lives on the canvas object, so destroying the canvas destroys the instance
        // and runs OnDestroy.
        var prompt = canvasObject.AddComponent<ImpactFlowReviewPrompt>();
        prompt.Build(canvasObject.transform);
        return prompt;
    }

    void Build(Transform canvasTransform)
    {
        // Both views are built before BindRatingPrefix, because its handler can call Rebuild,
        // which uses them.
        docked = BuildDockedReview();
        full = BuildFullReview(canvasTransform);

        BindRatingPrefix();

        // Both views start hidden; Show decides which one becomes visible.
        if (docked.root != null) docked.root.SetActive(false);
        full.root.SetActive(false);
    }

    ReviewView BuildDockedReview()
    {
        var view = new ReviewView();

        // Without the panel the returned view has no root, which makes DockedAvailable false and
        // leaves only the full view.
        if (ImpactEmptyPanelView.Instance == null)
        {
            Debug.LogWarning("[Map] ImpactEmptyPanelView nicht " +
                "gefunden – die Antwortübersicht kann nicht angedockt werden, nur " +
                "die vollflächige Ansicht (TAB) bleibt nutzbar.");
            return view;
        }

        // An das Quadrant-Panel andocken.
        RectTransform impactPanel = (RectTransform)ImpactEmptyPanelView.Instance.transform;

        GameObject panel = new GameObject("ImpactFlowReviewPromptDocked", typeof(RectTransform));
        view.root = panel;
        RectTransform panelRect = (RectTransform)panel.transform;
        // Parented without keeping world position and then stretched, so the docked view covers
        // exactly the panel's rect at any size.
        panelRect.SetParent(impactPanel, false);
        StretchToParent(panelRect);

        Image panelImage = panel.AddComponent<Image>();
        panelImage.sprite = UISprites.RoundedRect;
        panelImage.type = Image.Type.Sliced;
        panelImage.color = DialogColor;

        BuildDockedHeader(view, panelRect);
        BuildDockedFooter(view, panelRect);
        // The scroll view is built last; its BuildDockedScrollbar call wires the scrollbar to the
        // ScrollRect created there.
        BuildDockedScrollView(view, panelRect);

        return view;
    }

    void BuildDockedHeader(ReviewView v, RectTransform parent)
    {
        // The header spans the panel width minus 14 on each side, starts 14 below the top edge and
        // is 30 high, ending 44 from the top.
        RectTransform header = CreateStretchTop(parent, "Header", HeaderHeight, topOffset: PanelPadding);

        v.titleText = CreateText("Title", header, Vector2.zero, Vector2.zero, 18f, Color.black);
        // CreateText setzt eine feste Größe mit zentrierter Ankerung; hier auf den Header strecken.
        StretchToParent((RectTransform)v.titleText.transform);
        v.titleText.fontStyle = FontStyles.Bold;
        v.titleText.alignment = TextAlignmentOptions.Left;
        v.titleText.textWrappingMode = TextWrappingModes.NoWrap;
        v.titleText.overflowMode = TextOverflowModes.Ellipsis;
    }

    void BuildDockedFooter(ReviewView v, RectTransform parent)
    {
        // The footer mirrors the header at the bottom: 40 high and 14 above the bottom edge, so it
        // covers 14 to 54 from the bottom.
        RectTransform footer = CreateStretchBottom(parent, "Footer", FooterHeight, bottomOffset: PanelPadding);

        var image = footer.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = CloseColor;

        var button = footer.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        // Close hides both views, not just the docked one.
        button.onClick.AddListener(Close);

        TextMeshProUGUI label = CreateText("Label", footer, Vector2.zero, Vector2.zero, 18f, Color.white);
        StretchToParent((RectTransform)label.transform);
        label.alignment = TextAlignmentOptions.Center;
        // The label text comes from the "close" entry of the UI table and updates on locale
        // changes.
        BindLocalized(label, "close");
    }

    void BuildDockedScrollView(ReviewView v, RectTransform parent)
    {
        // Insets line up with header and footer: top 54 is 14 + 30 + 10 and bottom 64 is 14 + 40 +
        // 10. The right inset of 20 leaves room for the 14-wide scrollbar plus a 6-unit gap, so
        // the viewport ends 34 from the right edge.
        RectTransform viewport = CreateStretchMiddle(parent, "Viewport", topInset: 54f, bottomInset: 64f, rightInset: 20f);
        viewport.gameObject.AddComponent<RectMask2D>();
        var viewportImage = viewport.gameObject.AddComponent<Image>();
        // Fully transparent but raycastable, so wheel events also reach the viewport over the gaps
        // between cards.
        viewportImage.color = new Color(0f, 0f, 0f, 0f);
        viewportImage.raycastTarget = true;

        v.content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        v.content.SetParent(viewport, false);
        // Content is anchored to the viewport's top edge, stretched horizontally with its pivot at
        // the top. The height set by its fitter grows downward, and y = 0 is the content top, as
        // ScrollToCard expects.
        v.content.anchorMin = new Vector2(0f, 1f);
        v.content.anchorMax = new Vector2(1f, 1f);
        v.content.pivot = new Vector2(0.5f, 1f);
        v.content.anchoredPosition = Vector2.zero;
        v.content.sizeDelta = Vector2.zero;

        var layout = v.content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(0, 0, 0, 0);
        layout.spacing = CardGap;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        var fitter = v.content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // The ScrollRect sits on the viewport, the same object as the WheelPagingHandler, so both
        // receive the same scroll events.
        v.scrollRect = viewport.gameObject.AddComponent<ScrollRect>();
        v.scrollRect.content = v.content;
        v.scrollRect.viewport = viewport;
        v.scrollRect.horizontal = false;
        v.scrollRect.vertical = true;
        v.scrollRect.movementType = ScrollRect.MovementType.Clamped;
        // Mausrad zentral über den WheelPagingHandler; das eigene Wheel-Delta
        // der ScrollRect wird abgeschaltet.
        v.scrollRect.scrollSensitivity = 0f;

        // Each wheel tick is routed to HandleWheelScroll for this view, moving one card at a time.
        viewport.gameObject.AddComponent<WheelPagingHandler>()
            .onScroll = delta => HandleWheelScroll(v, delta);

        BuildDockedScrollbar(v, parent);
    }

    void BuildDockedScrollbar(ReviewView v, RectTransform parent)
    {
        var track = new GameObject("Scrollbar", typeof(RectTransform)).GetComponent<RectTransform>();
        track.SetParent(parent, false);
        track.anchorMin = new Vector2(1f, 0f);
        track.anchorMax = new Vector2(1f, 1f);
        // The track sits on the right edge, from x -28 to -14 (ScrollbarWidth inside
        // PanelPadding), with the same 64 bottom and 54 top insets as the viewport.
        track.offsetMin = new Vector2(-(ScrollbarWidth + PanelPadding), 64f);
        track.offsetMax = new Vector2(-PanelPadding, -54f);

        BuildScrollbarVisuals(v, track);
    }

    void BuildScrollbarVisuals(ReviewView v, RectTransform track)
    {
        var trackImage = track.gameObject.AddComponent<Image>();
        trackImage.sprite = UISprites.RoundedRect;
        trackImage.type = Image.Type.Sliced;
        trackImage.color = ScrollbarTrackColor;

        var handle = new GameObject("Handle", typeof(RectTransform)).GetComponent<RectTransform>();
        handle.SetParent(track, false);
        handle.anchorMin = Vector2.zero;
        handle.anchorMax = Vector2.one;
        handle.offsetMin = Vector2.zero;
        // The handle starts stretched over the whole track; the Scrollbar then sets its anchors to
        // show position and visible fraction.
        handle.offsetMax = Vector2.zero;

        var handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.sprite = UISprites.RoundedRect;
        handleImage.type = Image.Type.Sliced;
        handleImage.color = ScrollbarHandleColor;

        var bar = track.gameObject.AddComponent<Scrollbar>();
        // BottomToTop matches the ScrollRect's vertical normalized position, where 1 is the top,
        // so the handle sits at the top when the list shows the first card.
        bar.direction = Scrollbar.Direction.BottomToTop;
        bar.handleRect = handle;
        bar.targetGraphic = handleImage;

        v.scrollRect.verticalScrollbar = bar;
        // The scrollbar stays visible even when all cards fit.
        v.scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }

    // --------------------------------------------- Vollflächige Ansicht

    /// <summary>
    /// Vollflächige Antwortenübersicht mit abgedunkeltem Hintergrund, zentriertem
    /// Dialog, Titel, Kartenliste und Schließen-Button.
    /// </summary>
    ReviewView BuildFullReview(Transform canvasTransform)
    {
        var view = new ReviewView();

        view.root = new GameObject("Panel", typeof(RectTransform));
        RectTransform rootRect = (RectTransform)view.root.transform;
        rootRect.SetParent(canvasTransform, false);
        rootRect.anchorMin = Vector2.zero;
        rootRect.anchorMax = Vector2.one;
        // Stretched over the whole canvas, so the overlay Image darkens everything beneath and, as
        // a raycast target, takes clicks that would otherwise reach what lies below.
        rootRect.sizeDelta = Vector2.zero;

        var overlay = view.root.AddComponent<Image>();
        overlay.color = OverlayColor;

        // Centred 900 x 1040 dialog; the title at y 480 and the close button at y -480 sit
        // symmetrically inside its half-height of 520.
        RectTransform dialog = CreateRect("Dialog", rootRect, Vector2.zero, FullDialogSize);
        view.dialogRect = dialog;

        var background = dialog.gameObject.AddComponent<Image>();
        background.sprite = UISprites.RoundedRect;
        background.type = Image.Type.Sliced;
        background.color = DialogColor;

        // The title spans 455 to 505 above the centre, just inside the dialog's top edge at 520.
        view.titleText = CreateText("Title", dialog, new Vector2(0f, 480f),
            new Vector2(820f, 50f), 30f, Color.black);
        view.titleText.fontStyle = FontStyles.Bold;
        view.titleText.alignment = TextAlignmentOptions.Center;

        BuildFullScrollView(view, dialog);
        Button closeButton = BuildFullCloseButton(dialog);
        closeButton.onClick.AddListener(Close);

        return view;
    }

    void BuildFullScrollView(ReviewView v, RectTransform dialog)
    {
        // The full view uses fixed centred rects instead of the stretch helpers, with its geometry
        // taken from the Full* constants.
        RectTransform viewport = CreateRect("Viewport", dialog,
            FullViewportPosition, FullViewportSize);
        viewport.gameObject.AddComponent<RectMask2D>();
        var viewportImage = viewport.gameObject.AddComponent<Image>();
        viewportImage.color = new Color(0f, 0f, 0f, 0f); // unsichtbar, aber raycast-fähig
        viewportImage.raycastTarget = true;

        v.content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        v.content.SetParent(viewport, false);
        v.content.anchorMin = new Vector2(0f, 1f);
        v.content.anchorMax = new Vector2(1f, 1f);
        v.content.pivot = new Vector2(0.5f, 1f);
        v.content.anchoredPosition = Vector2.zero;
        v.content.sizeDelta = Vector2.zero;

        var layout = v.content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(0, 0, 0, 0);
        layout.spacing = CardGap;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        var fitter = v.content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        v.scrollRect = viewport.gameObject.AddComponent<ScrollRect>();
        v.scrollRect.content = v.content;
        v.scrollRect.viewport = viewport;
        v.scrollRect.horizontal = false;
        v.scrollRect.vertical = true;
        v.scrollRect.movementType = ScrollRect.MovementType.Clamped;
        // Mausrad zentral über den WheelPagingHandler; das eigene Wheel-Delta
        // der ScrollRect wird abgeschaltet.
        v.scrollRect.scrollSensitivity = 0f;

        viewport.gameObject.AddComponent<WheelPagingHandler>()
            .onScroll = delta => HandleWheelScroll(v, delta);

        // The scrollbar is a sibling of the viewport in the dialog, not inside it, so the
        // RectMask2D does not clip it.
        RectTransform track = CreateRect("Scrollbar", dialog, FullScrollbarPosition, FullScrollbarSize);
        BuildScrollbarVisuals(v, track);
    }

    Button BuildFullCloseButton(RectTransform dialog)
    {
        RectTransform closeRt = CreateRect("CloseButton", dialog,
            new Vector2(0f, -480f), FullCloseButtonSize);
        var closeImage = closeRt.gameObject.AddComponent<Image>();
        closeImage.sprite = UISprites.RoundedRect;
        closeImage.type = Image.Type.Sliced;
        closeImage.color = CloseColor;

        var closeButton = closeRt.gameObject.AddComponent<Button>();
        closeButton.targetGraphic = closeImage;

        TextMeshProUGUI closeLabel = CreateText("Label", closeRt, Vector2.zero,
            Vector2.zero, 22f, Color.white);
        StretchToParent((RectTransform)closeLabel.transform);
        closeLabel.alignment = TextAlignmentOptions.Center;
        BindLocalized(closeLabel, "close");

        return closeButton;
    }

    // ---------------------------------------------- Scrollen / Fokussieren

    /// <summary>
    /// Ein Scrollrad-Tick = genau eine Karte (ein "Blatt") weiter/zurück.
    /// </summary>
    void HandleWheelScroll(ReviewView view, float scrollDeltaY)
    {
        // Zero vertical deltas, as from horizontal-only scrolling, are ignored; positive Y (wheel
        // up) goes to the previous card and negative Y to the next.
        if (scrollDeltaY == 0f) return;
        // There is no bounds check here because ScrollToCard clamps, so wheel-up on card 0 stays
        // on card 0.
        ScrollToCard(view, view.currentCardIndex + (scrollDeltaY > 0f ? -1 : 1));
    }

    void ScrollToCard(ReviewView view, int index)
    {
        // Without cards or a viewport there is nothing to page to, and the current index is left
        // unchanged.
        if (view.cardRects.Count == 0 || view.scrollRect == null || view.scrollRect.viewport == null) return;

        // The clamped index becomes the current card even when the requested one lay beyond either
        // end.
        index = Mathf.Clamp(index, 0, view.cardRects.Count - 1);
        view.currentCardIndex = index;

        RectTransform target = view.cardRects[index];
        Vector3[] corners = new Vector3[4];
        target.GetWorldCorners(corners);

        // Oberkante der Karte in Lokalkoordinaten des Contents.
        float cardTop = view.content.InverseTransformPoint(corners[1]).y;

        float contentHeight = view.content.rect.height;
        float viewportHeight = view.scrollRect.viewport.rect.height;
        // Scrollable distance; zero when all cards fit in the viewport.
        float maxScroll = Mathf.Max(0f, contentHeight - viewportHeight);

        // Maps the card's depth to a normalized position. With content 2000 high and a viewport
        // 880 high, maxScroll is 1120, and a card top at -560 gives 1 - 0.5 = 0.5. Cards near the
        // end clamp to 0, the bottom; when nothing scrolls, the position stays at the top.
        view.scrollRect.verticalNormalizedPosition =
            maxScroll <= 0f ? 1f : 1f - Mathf.Clamp01(-cardTop / maxScroll);
    }

    // -------------------------------------------------- Layout-Helfer

    static RectTransform CreateRect(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        // Fixed-size rect anchored and pivoted at the parent's centre, so anchoredPosition is an
        // offset from that centre.
        rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = size;
        return rt;
    }

    static RectTransform CreateStretchTop(RectTransform parent, string name, float height, float topOffset)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -topOffset);
        // A negative width delta of 2 x PanelPadding makes the strip 28 narrower than the parent,
        // inset 14 on each side.
        rt.sizeDelta = new Vector2(-2f * PanelPadding, height);
        return rt;
    }

    static RectTransform CreateStretchBottom(RectTransform parent, string name, float height, float bottomOffset)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(0f, 0f);
        rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        // A positive y lifts the bottom-edge pivot up by bottomOffset.
        rt.anchoredPosition = new Vector2(0f, bottomOffset);
        rt.sizeDelta = new Vector2(-2f * PanelPadding, height);
        return rt;
    }

    /// <summary>
    /// Restfläche zwischen Header und Footer mit rechtem Inset für Scrollleiste plus Gap.
    /// </summary>
    static RectTransform CreateStretchMiddle(RectTransform parent, string name, float topInset, float bottomInset, float rightInset)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // The left inset is PanelPadding and the right inset is PanelPadding plus rightInset;
        // offsetMax is negative because it is measured from the top-right corner.
        rt.offsetMin = new Vector2(PanelPadding, bottomInset);
        rt.offsetMax = new Vector2(-(PanelPadding + rightInset), -topInset);
        return rt;
    }

    TextMeshProUGUI CreateText(string name, Transform parent, Vector2 anchoredPosition, Vector2 size, float fontSize, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        // Fixed size around the parent's centre; callers that need to fill their parent pass a
        // zero size and call StretchToParent afterwards.
        rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = size;

        var label = go.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(label);
        label.fontSize = fontSize;
        label.color = color;
        // No wrapping, so titles and button labels stay on one line.
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.raycastTarget = false;
        return label;
    }

    static void StretchToParent(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // A zero sizeDelta with full-stretch anchors makes the rect the same size as its parent.
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
    }

    // ---------------------------------------------------- Lokalisierung

    void BindLocalized(TMP_Text target, string key)
    {
        // Entries are looked up by key in the "UI" string table.
        var entry = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            // The null check covers a label destroyed before a later locale change arrives, since
            // Unity's overloaded equality makes destroyed objects compare equal to null.
            if (target != null) target.text = value;
        };
        // Subscribing to StringChanged makes the localization system load and deliver the string,
        // and deliver it again on each locale change.
        entry.StringChanged += handler;
        bindings.Add((entry, handler));
    }

    void BindRatingPrefix()
    {
        var entry = new LocalizedString("UI", "impact_review_rating_prefix");
        LocalizedString.ChangeHandler handler = value =>
        {
            // Stored for cards built later; the rebuild below also resets the scroll position and
            // current card to the top.
            ratingPrefix = value;
            if (IsOpen) Rebuild(currentFlowId); // schon gebaute Bewertungs-Chips mit dem neuen Präfix
        };
        entry.StringChanged += handler;
        bindings.Add((entry, handler));
    }

    void OnDestroy()
    {
        // Only the live instance clears the static reference, so a later Show creates a fresh one.
        if (instance == this) instance = null;

        // Unsubscribing stops the handlers from touching this object after it is destroyed.
        foreach (var (entry, handler) in bindings)
            entry.StringChanged -= handler;
        bindings.Clear();
    }

    class WheelPagingHandler : MonoBehaviour, IScrollHandler
    {
        public Action<float> onScroll;
        /// <summary>
        /// Forwards only the vertical wheel delta.
        /// </summary>
        public void OnScroll(PointerEventData eventData) => onScroll?.Invoke(eventData.scrollDelta.y);
    }

    /// <summary>
    /// Leitet Linksklicks auf eine Karte an <see cref="onLeftClick"/> weiter.
    /// </summary>
    class CardClickRelay : MonoBehaviour, IPointerClickHandler
    {
        public Action onLeftClick;
        public void OnPointerClick(PointerEventData eventData)
        {
            // Right and middle clicks are ignored.
            if (eventData.button != PointerEventData.InputButton.Left) return;
            onLeftClick?.Invoke();
        }
    }
}

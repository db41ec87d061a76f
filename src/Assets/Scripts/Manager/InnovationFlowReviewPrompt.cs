/*
 * Builds a review overlay that lists every question of a flow question source, with the stored
 * rating and free-text answer for one flow. It has two variants: a docked view placed inside
 * InnovationEmptyPanelView's transform when that panel exists, and a full-screen dialog on its own
 * overlay canvas. A single instance is created on the first Show and holds both views. Show
 * rebuilds both views from the same flow and source and then displays the full one; Tab swaps
 * between the views, and Close hides both. Each rebuild recreates all cards, and the mouse wheel
 * steps through cards one at a time instead of scrolling freely. Localized labels are subscribed
 * once in Build and unsubscribed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

public class InnovationFlowReviewPrompt : MonoBehaviour
{
    private const float AccentBarWidth = 6f;
    private const float RatingChipHeight = 32f;
    private const int CardPaddingX = 12;
    private const int CardPaddingY = 12;
    private const float CardSpacing = 8f;
    private const float CardGap = 12f;
    private const float PanelPadding = 14f;
    private const float TitleRowHeight = 26f;
    private const float ToggleRowHeight = 32f;
    private const float FooterHeight = 40f;
    private const float SectionSpacing = 8f;
    private const float ScrollbarWidth = 14f;
    /// <summary>
    /// Height kept free above the docked viewport and scrollbar for the title and toggle rows: 14 +
    /// 26 + 8 + 32 + 8 = 88 units.
    /// </summary>
    private const float TopReserved = PanelPadding + TitleRowHeight + SectionSpacing + ToggleRowHeight + SectionSpacing;
    private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.6f);
    private static readonly Color DialogColor = new Color(1f, 1f, 1f, 0.98f);
    private static readonly Color CloseColor = new Color(0.2f, 0.55f, 0.9f);
    private static readonly Color InkColor = new Color(0.13f, 0.15f, 0.19f);
    private static readonly Color RatingLabelColor = new Color(0.16f, 0.50f, 0.86f);
    private static readonly Color ScrollbarTrackColor = new Color(0f, 0f, 0f, 0.08f);
    private static readonly Color ScrollbarHandleColor = new Color(0.6f, 0.6f, 0.6f, 0.9f);
    private static readonly Color CardColorEven = new Color(0.96f, 0.965f, 0.985f);
    private static readonly Color CardColorOdd = new Color(0.925f, 0.935f, 0.965f);
    private static readonly Color AnswerBoxColor = new Color(0.995f, 0.995f, 0.998f);
    private static readonly Color RatingChipBackgroundColor = new Color(0.88f, 0.92f, 0.98f);
    private static readonly Vector2 CloseButtonSize = new Vector2(140f, FooterHeight - 8f);
    /// <summary>
    /// Design size of the centred full dialog, used both when it is created and in the per-frame
    /// fit in Update. The dialog spans 520 units above and below its centre, which the fixed y
    /// positions below rely on.
    /// </summary>
    private static readonly Vector2 FullDialogSize = new Vector2(900f, 1040f);
    /// <summary>
    /// The viewport spans x from -410 to 382 and y from -440 to 385 around the dialog centre. It
    /// sits below the toggle button (400 to 440) and above the close button (-505 to -455).
    /// </summary>
    private static readonly Vector2 FullViewportSize = new Vector2(792f, 825f);
    private static readonly Vector2 FullViewportPosition = new Vector2(-14f, -27.5f);
    private static readonly Vector2 FullScrollbarSize = new Vector2(18f, 825f);
    /// <summary>
    /// x 397 with width 18 puts the scrollbar at 388 to 406, just right of the viewport's right
    /// edge at 382. Sharing the viewport's y keeps the top and bottom edges aligned.
    /// </summary>
    private static readonly Vector2 FullScrollbarPosition = new Vector2(397f, FullViewportPosition.y);
    private static readonly Vector2 FullCloseButtonSize = new Vector2(200f, 50f);
    private static readonly Vector2 FullToggleButtonSize = new Vector2(300f, ToggleRowHeight + 8f);
    private static readonly Vector2 FullToggleButtonPosition = new Vector2(0f, 420f);

    /// <summary>
    /// Groups the widgets of one view so that rebuild, toggle and paging code can run on either the
    /// docked or the full view. A null root means the view was never built, which happens for the
    /// docked view when no dock panel exists.
    /// </summary>
    private class ReviewView
    {
        public GameObject root;
        public RectTransform dialogRect;
        public RectTransform content;
        public ScrollRect scrollRect;
        public TextMeshProUGUI titleText;
        /// <summary>
        /// Index into cardRects of the card that wheel paging last scrolled to. RebuildView resets
        /// it to 0.
        /// </summary>
        public int currentCardIndex;
        public GameObject toggleButtonRoot;
        public TextMeshProUGUI toggleButtonLabel;
        /// <summary>
        /// One entry per question, in question order, so a question index is also its card index.
        /// </summary>
        public readonly List<RectTransform> cardRects = new List<RectTransform>();
    }

    /// <summary>
    /// Created lazily by Show and cleared again in OnDestroy.
    /// </summary>
    private static InnovationFlowReviewPrompt instance;
    private ReviewView docked;
    private ReviewView full;
    /// <summary>
    /// True when the full view is the one that should be visible. SetShowingFull forces it to true
    /// when no docked view exists.
    /// </summary>
    private bool showingFull;
    /// <summary>
    /// These three texts stay empty until the matching localized string reports its value through
    /// StringChanged.
    /// </summary>
    private string toggleToCreationLabel = "";
    private string toggleToInnovationLabel = "";
    private string ratingPrefix = "";
    /// <summary>
    /// Keeps each subscribed string together with its exact delegate, so OnDestroy can remove the
    /// same handlers again.
    /// </summary>
    private readonly List<(LocalizedString localizedString, LocalizedString.ChangeHandler handler)> bindings = new List<(LocalizedString, LocalizedString.ChangeHandler)>();
    /// <summary>
    /// Flow and source passed to the last Rebuild. Close reports them, and ToggleSource and the
    /// rating-prefix handler reuse them.
    /// </summary>
    private Guid currentFlowId;
    private IFlowQuestionSource source;

    // Der Wechselknopf zwischen den Fragenquellen ist erst nach diesem Tutorial freigeschaltet; davor
    // bleibt er ausgeblendet.
    private const string NewFlowCreationUnlockTutorialKey = "RENRIRENTutorial9";

    /// <summary>
    /// Raised by Close with the flow and source that were shown, and only if a view was visible at
    /// that moment.
    /// </summary>
    public static event Action<Guid, IFlowQuestionSource> Closed;

    /// <summary>
    /// Always rebuilds and switches to the full view, even if the review is already open, and does
    /// not raise Closed for the view it replaces. A null source becomes
    /// InnovationQuestionSource.Instance inside Rebuild.
    /// </summary>
    public static void Show(Guid flowId, IFlowQuestionSource source = null)
    {
        if (instance == null)
        {
            instance = CreateInstance();
        }
        instance.Rebuild(flowId, source);
        instance.SetShowingFull(true);
    }

    /// <summary>
    /// Hides both views; calling it when nothing was ever shown does nothing.
    /// </summary>
    public static void Close()
    {
        if (instance == null)
        {
            return;
        }
        // The flow, source and open state are captured before hiding, because IsOpen turns false
        // once both roots are inactive.
        bool wasOpen = IsOpen;
        Guid flowId = instance.currentFlowId;
        IFlowQuestionSource questionSource = instance.source;
        if (instance.docked?.root != null)
        {
            instance.docked.root.SetActive(false);
        }
        if (instance.full?.root != null)
        {
            instance.full.root.SetActive(false);
        }
        // Because IsOpen is false after the first call, repeated Close calls raise Closed at most
        // once per opening.
        if (wasOpen)
        {
            Closed?.Invoke(flowId, questionSource);
        }
    }

    /// <summary>
    /// Open means at least one built root is active. It uses activeSelf, so a docked root counts as
    /// open even when its host panel is hidden.
    /// </summary>
    public static bool IsOpen => instance != null && ((instance.docked?.root != null && instance.docked.root.activeSelf) || (instance.full?.root != null && instance.full.root.activeSelf));

    /// <summary>
    /// Runs on the overlay canvas object created in CreateInstance, and does nothing while both
    /// views are hidden.
    /// </summary>
    private void Update()
    {
        if (!IsOpen)
        {
            return;
        }
        if (showingFull)
        {
            if (full?.dialogRect != null)
            {
                // Called every frame, but only while the full view is the active one.
                RenrirenScreenFit.Fit(full.dialogRect, FullDialogSize);
            }
        }
        // Tab flips between the docked and full views only while the review is open. Without a
        // dock, SetShowingFull keeps the full view on.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            SetShowingFull(!showingFull);
        }
    }

    private bool DockedAvailable => docked?.root != null;

    /// <summary>
    /// Example: with no docked view, pressing Tab passes false, but showingFull stays true and the
    /// full root stays active. With a dock, exactly one of the two roots is active afterwards.
    /// </summary>
    private void SetShowingFull(bool value)
    {
        showingFull = value || !DockedAvailable;
        if (DockedAvailable)
        {
            docked.root.SetActive(!showingFull);
        }
        if (full?.root != null)
        {
            full.root.SetActive(showingFull);
        }
    }

    /// <summary>
    /// The source field must be set before the views are rebuilt, because card building, the toggle
    /// label and the click handlers all read it.
    /// </summary>
    private void Rebuild(Guid flowId, IFlowQuestionSource questionSource = null)
    {
        currentFlowId = flowId;
        source = questionSource ?? InnovationQuestionSource.Instance;
        RebuildView(docked, flowId);
        RebuildView(full, flowId);
    }

    /// <summary>
    /// Brings one view fully in line with the current flow and source. It replaces every card,
    /// re-evaluates the toggle button, and scrolls back to the first card. Unbuilt views are
    /// skipped.
    /// </summary>
    private void RebuildView(ReviewView view, Guid flowId)
    {
        if (view?.root == null)
        {
            return;
        }
        if (view.titleText != null)
        {
            view.titleText.text = RENRIRENManager.Instance?.GetFlowLabel(flowId) ?? string.Empty;
        }
        RefreshToggleLabel(view);
        // Re-checked on every rebuild, so the toggle button appears on the next Show after the
        // unlocking tutorial has been seen.
        RefreshToggleVisibility(view);
        // Children are detached before Destroy because Destroy only takes effect at the end of the
        // frame. Without the detach, the forced layout below would still count the old cards.
        for (int i = view.content.childCount - 1; i >= 0; i--)
        {
            Transform child = view.content.GetChild(i);
            child.SetParent(null, false);
            Destroy(child.gameObject);
        }
        // Cleared along with the children so that card indices restart at 0 and match the question
        // indices.
        view.cardRects.Clear();

        for (int q = 0; q < source.Count; q++)
        {
            BuildQuestionCard(view, q, flowId);
        }

        // Forces the layout now, so that card heights and positions are valid for ScrollToCard
        // before the next frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(view.content);
        view.currentCardIndex = 0;
        if (view.scrollRect != null)
        {
            view.scrollRect.verticalNormalizedPosition = 1f;
        }
    }

    /// <summary>
    /// Adds one card for question index: the question text, an optional rating chip and an optional
    /// answer box, stacked by the card's vertical layout. The card's RectTransform is appended to
    /// cardRects, so its list position equals index.
    /// </summary>
    private void BuildQuestionCard(ReviewView view, int index, Guid flowId)
    {
        RectTransform card = CreateAutoSizingContainer("Card", view.content, CardPaddingX, CardPaddingX, CardPaddingY, CardSpacing);
        view.cardRects.Add(card);

        Image cardBackground = card.gameObject.AddComponent<Image>();
        cardBackground.sprite = UISprites.RoundedRect;
        cardBackground.type = Image.Type.Sliced;
        // Alternates two background tints by question index, so that neighbouring cards can be
        // told apart.
        cardBackground.color = index % 2 == 0 ? CardColorEven : CardColorOdd;
        // The card's image must receive raycasts; otherwise CardClickRelay on the same object
        // never gets the click.
        cardBackground.raycastTarget = true;

        CardClickRelay relay = card.gameObject.AddComponent<CardClickRelay>();
        // index and flowId are captured when the card is built, but source is the field read at
        // click time. Since every source change rebuilds the cards, the two match.
        relay.onLeftClick = () => InnovationFlowPrompt.Show(flowId, index, source);

        BuildAccentBar(card);

        TextMeshProUGUI questionText = CreateCardText(card, InkColor, 17f);
        questionText.fontStyle = FontStyles.Bold;
        // Questions are numbered from 1, so index 0 is shown as "1. ".
        questionText.text = $"{index + 1}. {source.GetBody(index)}";

        string rating = source.GetRating(flowId, index);
        string[] options = source.GetOptions(index);
        // A chip appears only if the question requires a rating and the stored rating parses to an
        // index inside the option array. For example, "2" with four options shows options[2],
        // while "5", "-1", an empty string or a null options array show no chip.
        if (source.RequiresRating(index) && int.TryParse(rating, out int ratingIndex) && options != null && ratingIndex >= 0 && ratingIndex < options.Length)
        {
            BuildRatingChip(card, options[ratingIndex]);
        }

        string text = source.GetText(flowId, index);
        // The answer box is left out for null, empty or whitespace-only answers.
        if (!string.IsNullOrWhiteSpace(text))
        {
            BuildAnswerBox(card, text);
        }
    }

    /// <summary>
    /// Draws a 6-unit strip down the card's left edge, anchored to the full card height.
    /// ignoreLayout keeps the vertical layout group from placing it as a row; the 12-unit card
    /// padding keeps the text to its right.
    /// </summary>
    private static void BuildAccentBar(RectTransform card)
    {
        GameObject go = new GameObject("AccentBar", typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(card, false);
        rt.anchorMin = new Vector2(0f, 0f);
        rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(AccentBarWidth, 0f);
        Image bar = go.AddComponent<Image>();
        bar.color = RatingLabelColor;
        bar.raycastTarget = false;
        go.AddComponent<LayoutElement>().ignoreLayout = true;
    }

    /// <summary>
    /// Adds a fixed-height row showing the selected option. The LayoutElement heights are needed
    /// because the card's layout controls its children's heights.
    /// </summary>
    private void BuildRatingChip(RectTransform card, string optionLabel)
    {
        GameObject go = new GameObject("RatingChip", typeof(RectTransform));
        go.transform.SetParent(card, false);
        LayoutElement layout = go.AddComponent<LayoutElement>();
        layout.minHeight = RatingChipHeight;
        layout.preferredHeight = RatingChipHeight;
        Image bg = go.AddComponent<Image>();
        bg.sprite = UISprites.RoundedRect;
        bg.type = Image.Type.Sliced;
        bg.color = RatingChipBackgroundColor;
        bg.raycastTarget = false;

        GameObject labelGo = new GameObject("Label", typeof(RectTransform));
        RectTransform labelRt = labelGo.GetComponent<RectTransform>();
        labelRt.SetParent(go.transform, false);
        labelRt.anchorMin = Vector2.zero;
        labelRt.anchorMax = Vector2.one;
        labelRt.offsetMin = new Vector2(10f, 0f);
        labelRt.offsetMax = new Vector2(-10f, 0f);
        TextMeshProUGUI text = labelGo.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = 15f;
        text.color = RatingLabelColor;
        text.fontStyle = FontStyles.Bold;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        // The prefix is baked into the text when the chip is built. BindRatingPrefix therefore
        // rebuilds open views when the localized prefix changes. Before the prefix arrives, the
        // text starts with ": ".
        text.text = ratingPrefix + ": " + optionLabel;
    }

    /// <summary>
    /// The answer box is a nested auto-sizing container with a smaller padding of 10 by 8, so it
    /// grows with the wrapped answer text and pushes the card taller.
    /// </summary>
    private void BuildAnswerBox(RectTransform card, string answerText)
    {
        RectTransform answerBox = CreateAutoSizingContainer("AnswerBox", card, 10, 10, 8, 4f);
        Image background = answerBox.gameObject.AddComponent<Image>();
        background.sprite = UISprites.RoundedRect;
        background.type = Image.Type.Sliced;
        background.color = AnswerBoxColor;
        background.raycastTarget = false;

        TextMeshProUGUI text = CreateCardText(answerBox, InkColor, 15f);
        text.fontStyle = FontStyles.Italic;
        text.text = answerText;
    }

    /// <summary>
    /// Text for the card layouts. Wrapping is on so that its preferred height grows once the parent
    /// layout sets its width, and raycasts are off so that clicks reach the card image.
    /// </summary>
    private TextMeshProUGUI CreateCardText(Transform parent, Color color, float fontSize)
    {
        GameObject go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Creates a vertical stack whose children get the container's width and their own preferred
    /// heights. The ContentSizeFitter then sets the container's height to the sum of those heights
    /// plus padding and spacing. paddingY is applied to both top and bottom. The width is left to
    /// the parent layout.
    /// </summary>
    private static RectTransform CreateAutoSizingContainer(string name, Transform parent, int paddingX, int paddingXRight, int paddingY, float spacing)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        VerticalLayoutGroup layout = go.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(paddingX, paddingXRight, paddingY, paddingY);
        layout.spacing = spacing;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        ContentSizeFitter fitter = go.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        return rt;
    }

    /// <summary>
    /// Builds a screen-space overlay canvas at sorting order 95 that scales from a 1920x1080
    /// reference, weighting width and height equally. The component lives on this canvas, while the
    /// docked view is parented elsewhere, inside the dock panel.
    /// </summary>
    private static InnovationFlowReviewPrompt CreateInstance()
    {
        GameObject canvasGo = new GameObject("InnovationFlowReviewPromptCanvas", typeof(RectTransform));
        Canvas canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 95;
        CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        canvasGo.AddComponent<GraphicRaycaster>();
        InnovationFlowReviewPrompt result = canvasGo.AddComponent<InnovationFlowReviewPrompt>();
        result.Build(canvasGo.transform);
        return result;
    }

    /// <summary>
    /// The localization bindings are made after both views exist, because their handlers write into
    /// the views' labels. Both roots start hidden until Show.
    /// </summary>
    private void Build(Transform canvasTransform)
    {
        docked = BuildDockedReview();
        full = BuildFullReview(canvasTransform);
        BindRatingPrefix();
        BindToggleLabels();
        if (docked.root != null)
        {
            docked.root.SetActive(false);
        }
        full.root.SetActive(false);
    }

    /// <summary>
    /// Returns a view with a null root when no dock panel exists. DockedAvailable is then false and
    /// the full view is used alone.
    /// </summary>
    private ReviewView BuildDockedReview()
    {
        ReviewView view = new ReviewView();
        InnovationEmptyPanelView dock = InnovationEmptyPanelView.Instance;
        if (dock == null)
        {
            Debug.LogWarning("[Map] InnovationEmptyPanelView nicht gefunden – die Antwortübersicht kann nicht angedockt werden, nur die vollflächige Ansicht (TAB) bleibt nutzbar.");
            return view;
        }
        // The dock's transform is cast to RectTransform so that the docked root can stretch over
        // it.
        RectTransform host = (RectTransform)dock.transform;

        GameObject root = new GameObject("InnovationFlowReviewPromptDocked", typeof(RectTransform));
        view.root = root;
        RectTransform rootRt = (RectTransform)root.transform;
        rootRt.SetParent(host, false);
        StretchToParent(rootRt);
        Image dialogBg = root.AddComponent<Image>();
        dialogBg.sprite = UISprites.RoundedRect;
        dialogBg.type = Image.Type.Sliced;
        dialogBg.color = DialogColor;

        BuildDockedHeader(view, rootRt);
        BuildDockedFooter(view, rootRt);
        BuildDockedScrollView(view, rootRt);
        return view;
    }

    private void BuildDockedHeader(ReviewView v, RectTransform parent)
    {
        // Titel- und Wechselknopf-Zeile liegen oben und werden nie von der Scrollansicht verdeckt.
        RectTransform titleRow = CreateStretchTop(parent, "Title", TitleRowHeight, PanelPadding);
        v.titleText = CreateText("Text", titleRow, Vector2.zero, Vector2.zero, 17f, Color.black);
        StretchToParent((RectTransform)v.titleText.transform);
        v.titleText.fontStyle = FontStyles.Bold;
        v.titleText.alignment = TextAlignmentOptions.MidlineLeft;
        v.titleText.textWrappingMode = TextWrappingModes.NoWrap;
        v.titleText.overflowMode = TextOverflowModes.Ellipsis;

        // The toggle row starts 14 + 26 + 8 = 48 units below the top, directly under the title
        // row.
        RectTransform toggleRow = CreateStretchTop(parent, "ToggleSourceButton", ToggleRowHeight, PanelPadding + TitleRowHeight + SectionSpacing);
        v.toggleButtonRoot = toggleRow.gameObject;
        BuildToggleButtonContent(v, toggleRow);
    }

    private void BuildDockedFooter(ReviewView v, RectTransform parent)
    {
        // The whole footer strip, 40 units tall and 14 units above the bottom edge, is the close
        // button.
        RectTransform footer = CreateStretchBottom(parent, "Footer", FooterHeight, PanelPadding);
        Image footerBg = footer.gameObject.AddComponent<Image>();
        footerBg.sprite = UISprites.RoundedRect;
        footerBg.type = Image.Type.Sliced;
        footerBg.color = CloseColor;
        Button btn = footer.gameObject.AddComponent<Button>();
        btn.targetGraphic = footerBg;
        btn.onClick.AddListener(Close);
        TextMeshProUGUI label = CreateText("Label", footer, Vector2.zero, Vector2.zero, 18f, Color.white);
        StretchToParent((RectTransform)label.transform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, "close");
    }

    private void BuildDockedScrollView(ReviewView v, RectTransform parent)
    {
        // Insets the viewport by 88 units at the top and 40 + 14 + 8 = 62 units at the bottom. Its
        // right edge lies 14 + 20 = 34 units in, leaving a 6-unit gap before the scrollbar, which
        // runs from 28 to 14 units in.
        RectTransform viewport = CreateStretchMiddle(parent, "Viewport", TopReserved, FooterHeight + PanelPadding + SectionSpacing, 20f);
        viewport.gameObject.AddComponent<RectMask2D>();
        Image viewportBg = viewport.gameObject.AddComponent<Image>();
        // A fully transparent image that still takes raycasts, so wheel events over the gaps
        // between cards reach the paging handler.
        viewportBg.color = new Color(0f, 0f, 0f, 0f);
        viewportBg.raycastTarget = true;

        v.content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        v.content.SetParent(viewport, false);
        v.content.anchorMin = new Vector2(0f, 1f);
        v.content.anchorMax = new Vector2(1f, 1f);
        v.content.pivot = new Vector2(0.5f, 1f);
        v.content.anchoredPosition = Vector2.zero;
        v.content.sizeDelta = Vector2.zero;
        VerticalLayoutGroup contentLayout = v.content.gameObject.AddComponent<VerticalLayoutGroup>();
        contentLayout.padding = new RectOffset(0, 0, 0, 0);
        contentLayout.spacing = CardGap;
        contentLayout.childAlignment = TextAnchor.UpperLeft;
        contentLayout.childControlWidth = true;
        contentLayout.childControlHeight = true;
        contentLayout.childForceExpandWidth = true;
        contentLayout.childForceExpandHeight = false;
        ContentSizeFitter contentFitter = v.content.gameObject.AddComponent<ContentSizeFitter>();
        contentFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        v.scrollRect = viewport.gameObject.AddComponent<ScrollRect>();
        v.scrollRect.content = v.content;
        v.scrollRect.viewport = viewport;
        v.scrollRect.horizontal = false;
        v.scrollRect.vertical = true;
        v.scrollRect.movementType = ScrollRect.MovementType.Clamped;
        // A sensitivity of 0 stops ScrollRect from scrolling on the wheel itself. Wheel events on
        // this object are then handled only by the paging handler, which moves one card per event.
        v.scrollRect.scrollSensitivity = 0f;
        WheelPagingHandler wheelHandler = viewport.gameObject.AddComponent<WheelPagingHandler>();
        wheelHandler.onScroll = (delta) => HandleWheelScroll(v, delta);
        BuildDockedScrollbar(v, parent);
    }

    /// <summary>
    /// Places the scrollbar in a 14-unit column at the right edge, with the same top and bottom
    /// insets as the viewport.
    /// </summary>
    private void BuildDockedScrollbar(ReviewView v, RectTransform parent)
    {
        GameObject scrollbarGo = new GameObject("Scrollbar", typeof(RectTransform));
        RectTransform scrollbarRt = (RectTransform)scrollbarGo.transform;
        scrollbarRt.SetParent(parent, false);
        scrollbarRt.anchorMin = new Vector2(1f, 0f);
        scrollbarRt.anchorMax = new Vector2(1f, 1f);
        scrollbarRt.offsetMin = new Vector2(-(ScrollbarWidth + PanelPadding), FooterHeight + PanelPadding + SectionSpacing);
        scrollbarRt.offsetMax = new Vector2(-PanelPadding, -TopReserved);
        BuildScrollbarVisuals(v, scrollbarRt);
    }

    /// <summary>
    /// The view's scrollRect must already exist, because the scrollbar is attached to it here.
    /// BottomToTop matches verticalNormalizedPosition, where 1 is the top of the content.
    /// </summary>
    private void BuildScrollbarVisuals(ReviewView v, RectTransform track)
    {
        Image trackImage = track.gameObject.AddComponent<Image>();
        trackImage.sprite = UISprites.RoundedRect;
        trackImage.type = Image.Type.Sliced;
        trackImage.color = ScrollbarTrackColor;

        GameObject handleGo = new GameObject("Handle", typeof(RectTransform));
        RectTransform handleRt = handleGo.GetComponent<RectTransform>();
        handleRt.SetParent(track, false);
        handleRt.anchorMin = Vector2.zero;
        handleRt.anchorMax = Vector2.one;
        handleRt.offsetMin = Vector2.zero;
        handleRt.offsetMax = Vector2.zero;
        Image handleImage = handleGo.AddComponent<Image>();
        handleImage.sprite = UISprites.RoundedRect;
        handleImage.type = Image.Type.Sliced;
        handleImage.color = ScrollbarHandleColor;

        Scrollbar scrollbar = track.gameObject.AddComponent<Scrollbar>();
        // The handle is stretched first so that it has a rect; the Scrollbar then sets its anchors
        // from the scroll position and the visible fraction.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.handleRect = handleRt;
        scrollbar.targetGraphic = handleImage;
        v.scrollRect.verticalScrollbar = scrollbar;
        v.scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }

    /// <summary>
    /// The panel stretches over the whole canvas with a translucent dark image. Since that image
    /// keeps the default raycastTarget, it also catches pointer clicks aimed at UI behind the
    /// dialog.
    /// </summary>
    private ReviewView BuildFullReview(Transform canvasTransform)
    {
        ReviewView view = new ReviewView();
        view.root = new GameObject("Panel", typeof(RectTransform));
        RectTransform panelRt = (RectTransform)view.root.transform;
        panelRt.SetParent(canvasTransform, false);
        panelRt.anchorMin = Vector2.zero;
        panelRt.anchorMax = Vector2.one;
        panelRt.sizeDelta = Vector2.zero;
        view.root.AddComponent<Image>().color = OverlayColor;

        RectTransform dialog = CreateRect("Dialog", panelRt, Vector2.zero, FullDialogSize);
        view.dialogRect = dialog;
        Image dialogBg = dialog.gameObject.AddComponent<Image>();
        dialogBg.sprite = UISprites.RoundedRect;
        dialogBg.type = Image.Type.Sliced;
        dialogBg.color = DialogColor;

        // Placed at y 480 with height 50, so the title spans 455 to 505 inside the dialog's upper
        // edge at 520.
        view.titleText = CreateText("Title", dialog, new Vector2(0f, 480f), new Vector2(820f, 50f), 30f, Color.black);
        view.titleText.fontStyle = FontStyles.Bold;
        view.titleText.alignment = TextAlignmentOptions.Center;

        // Steuerzeile unter dem Titel gehört zur vollflächigen Ansicht.
        RectTransform toggleRowRt = CreateRect("ToggleSourceButton", dialog, FullToggleButtonPosition, FullToggleButtonSize);
        view.toggleButtonRoot = toggleRowRt.gameObject;
        BuildToggleButtonContent(view, toggleRowRt);

        BuildFullScrollView(view, dialog);

        // Close is wired here rather than inside BuildFullCloseButton, so that the builder only
        // creates the visuals.
        Button closeButton = BuildFullCloseButton(dialog);
        closeButton.onClick.AddListener(Close);
        return view;
    }

    private void BuildFullScrollView(ReviewView v, RectTransform dialog)
    {
        RectTransform viewport = CreateRect("Viewport", dialog, FullViewportPosition, FullViewportSize);
        viewport.gameObject.AddComponent<RectMask2D>();
        Image viewportBg = viewport.gameObject.AddComponent<Image>();
        viewportBg.color = new Color(0f, 0f, 0f, 0f);
        viewportBg.raycastTarget = true;

        v.content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        v.content.SetParent(viewport, false);
        v.content.anchorMin = new Vector2(0f, 1f);
        v.content.anchorMax = new Vector2(1f, 1f);
        v.content.pivot = new Vector2(0.5f, 1f);
        v.content.anchoredPosition = Vector2.zero;
        v.content.sizeDelta = Vector2.zero;
        VerticalLayoutGroup contentLayout = v.content.gameObject.AddComponent<VerticalLayoutGroup>();
        contentLayout.padding = new RectOffset(0, 0, 0, 0);
        contentLayout.spacing = CardGap;
        contentLayout.childAlignment = TextAnchor.UpperLeft;
        contentLayout.childControlWidth = true;
        contentLayout.childControlHeight = true;
        contentLayout.childForceExpandWidth = true;
        contentLayout.childForceExpandHeight = false;
        ContentSizeFitter contentFitter = v.content.gameObject.AddComponent<ContentSizeFitter>();
        contentFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        v.scrollRect = viewport.gameObject.AddComponent<ScrollRect>();
        v.scrollRect.content = v.content;
        v.scrollRect.viewport = viewport;
        v.scrollRect.horizontal = false;
        v.scrollRect.vertical = true;
        // Bewegung ist begrenzt (Clamped), so dass das bestehende vertikale Paging den Inhalt
        // schrittweise verschieben und nach oben/unten anhalten kann.
        v.scrollRect.movementType = ScrollRect.MovementType.Clamped;
        v.scrollRect.scrollSensitivity = 0f;
        WheelPagingHandler wheelHandler = viewport.gameObject.AddComponent<WheelPagingHandler>();
        wheelHandler.onScroll = (delta) => HandleWheelScroll(v, delta);

        RectTransform scrollbar = CreateRect("Scrollbar", dialog, FullScrollbarPosition, FullScrollbarSize);
        BuildScrollbarVisuals(v, scrollbar);
    }

    private Button BuildFullCloseButton(RectTransform dialog)
    {
        // Placed at y -480, so the 50-unit-tall button spans -505 to -455, just above the dialog's
        // lower edge at -520.
        RectTransform closeRt = CreateRect("CloseButton", dialog, new Vector2(0f, -480f), FullCloseButtonSize);
        Image bg = closeRt.gameObject.AddComponent<Image>();
        bg.sprite = UISprites.RoundedRect;
        bg.type = Image.Type.Sliced;
        bg.color = CloseColor;
        Button btn = closeRt.gameObject.AddComponent<Button>();
        btn.targetGraphic = bg;
        TextMeshProUGUI label = CreateText("Label", closeRt, Vector2.zero, Vector2.zero, 22f, Color.white);
        StretchToParent((RectTransform)label.transform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, "close");
        return btn;
    }

    /// <summary>
    /// Shared by both views. The label starts without text and is filled by RefreshToggleLabel once
    /// the localized strings arrive or the source changes.
    /// </summary>
    private void BuildToggleButtonContent(ReviewView v, RectTransform rt)
    {
        Image bg = rt.gameObject.AddComponent<Image>();
        bg.sprite = UISprites.RoundedRect;
        bg.type = Image.Type.Sliced;
        bg.color = RatingLabelColor;
        Button btn = rt.gameObject.AddComponent<Button>();
        btn.targetGraphic = bg;
        btn.onClick.AddListener(ToggleSource);
        v.toggleButtonLabel = CreateText("Label", rt, Vector2.zero, Vector2.zero, 15f, Color.white);
        StretchToParent((RectTransform)v.toggleButtonLabel.transform);
        v.toggleButtonLabel.alignment = TextAlignmentOptions.Center;
    }

    /// <summary>
    /// Switches between the two source singletons; any other source also switches to
    /// InnovationQuestionSource.Instance. The flow stays the same, both views are rebuilt and
    /// scroll back to the first card, and which view is visible does not change.
    /// </summary>
    private void ToggleSource()
    {
        IFlowQuestionSource newSource = ReferenceEquals(source, InnovationQuestionSource.Instance)
            ? NewFlowCreationQuestionSource.Instance
            : InnovationQuestionSource.Instance;
        Rebuild(currentFlowId, newSource);
    }

    /// <summary>
    /// Each handler stores its text and then refreshes both views, so a language change updates the
    /// toggle buttons without a rebuild.
    /// </summary>
    private void BindToggleLabels()
    {
        LocalizedString creationString = new LocalizedString("UI", "newflow_toggle_to_creation");
        LocalizedString.ChangeHandler creationHandler = value =>
        {
            toggleToCreationLabel = value;
            RefreshToggleLabel(docked);
            RefreshToggleLabel(full);
        };
        creationString.StringChanged += creationHandler;
        bindings.Add((creationString, creationHandler));

        LocalizedString innovationString = new LocalizedString("UI", "newflow_toggle_to_innovation");
        LocalizedString.ChangeHandler innovationHandler = value =>
        {
            toggleToInnovationLabel = value;
            RefreshToggleLabel(docked);
            RefreshToggleLabel(full);
        };
        innovationString.StringChanged += innovationHandler;
        bindings.Add((innovationString, innovationHandler));
    }

    /// <summary>
    /// The label names the other source: while the innovation source is shown it gets the "to
    /// creation" text, and otherwise the "to innovation" text.
    /// </summary>
    private void RefreshToggleLabel(ReviewView view)
    {
        if (view?.toggleButtonLabel == null)
        {
            return;
        }
        view.toggleButtonLabel.text = ReferenceEquals(source, InnovationQuestionSource.Instance) ? toggleToCreationLabel : toggleToInnovationLabel;
    }

    /// <summary>
    /// The button stays hidden when the tutorial manager is missing or the unlocking tutorial has
    /// not been seen.
    /// </summary>
    private void RefreshToggleVisibility(ReviewView view)
    {
        if (view?.toggleButtonRoot == null)
        {
            return;
        }
        bool unlocked = RENRIRENTutorialGuideManager.Instance?.IsTutorialSeen(NewFlowCreationUnlockTutorialKey) == true;
        view.toggleButtonRoot.SetActive(unlocked);
    }

    /// <summary>
    /// Only the sign of the delta is used, and each wheel event moves exactly one card. A positive
    /// delta (wheel up) goes to the previous card, a negative one to the next card.
    /// </summary>
    private void HandleWheelScroll(ReviewView view, float scrollDeltaY)
    {
        if (scrollDeltaY == 0f)
        {
            return;
        }
        ScrollToCard(view, view.currentCardIndex + (scrollDeltaY > 0f ? -1 : 1));
    }

    /// <summary>
    /// Scrolls so that the target card's top edge sits at the top of the viewport, as far as the
    /// content allows. Out-of-range indices are clamped, so paging stops at the first and last
    /// card.
    /// </summary>
    private void ScrollToCard(ReviewView view, int index)
    {
        if (view.cardRects.Count == 0 || view.scrollRect == null || view.scrollRect.viewport == null)
        {
            return;
        }
        index = Mathf.Clamp(index, 0, view.cardRects.Count - 1);
        view.currentCardIndex = index;
        RectTransform target = view.cardRects[index];
        Vector3[] corners = new Vector3[4];
        target.GetWorldCorners(corners);
        // corners[1] is the top-left corner in world space. Because the content's pivot is at its
        // top edge, its y in content space is 0 for the first card and negative for cards further
        // down.
        float localTop = view.content.InverseTransformPoint(corners[1]).y;
        float contentHeight = view.content.rect.height;
        float viewportHeight = view.scrollRect.viewport.rect.height;
        float maxScroll = Mathf.Max(0f, contentHeight - viewportHeight);
        // Example: content 2000 tall and viewport 825 tall give maxScroll 1175. A card top at -600
        // gives 1 - 600/1175 ≈ 0.49. A card starting beyond 1175 clamps to 0, the bottom. Content
        // shorter than the viewport stays at 1, the top.
        view.scrollRect.verticalNormalizedPosition = maxScroll <= 0f ? 1f : 1f - Mathf.Clamp01(-localTop / maxScroll);
    }

    /// <summary>
    /// Anchors and pivot sit at the parent's centre, so anchoredPosition is an offset from the
    /// centre and size is an absolute size.
    /// </summary>
    private static RectTransform CreateRect(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = size;
        return rt;
    }

    /// <summary>
    /// Stretches across the parent minus 14 units on each side, hangs from the top edge by
    /// topOffset, and has a fixed height.
    /// </summary>
    private static RectTransform CreateStretchTop(RectTransform parent, string name, float height, float topOffset)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -topOffset);
        rt.sizeDelta = new Vector2(-2f * PanelPadding, height);
        return rt;
    }

    /// <summary>
    /// Same horizontal stretch as CreateStretchTop, but it sits bottomOffset above the parent's
    /// bottom edge.
    /// </summary>
    private static RectTransform CreateStretchBottom(RectTransform parent, string name, float height, float bottomOffset)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(0f, 0f);
        rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.anchoredPosition = new Vector2(0f, bottomOffset);
        rt.sizeDelta = new Vector2(-2f * PanelPadding, height);
        return rt;
    }

    /// <summary>
    /// Fills the parent between the given top and bottom insets. The left side is inset by the
    /// panel padding, the right side by the padding plus rightInset.
    /// </summary>
    private static RectTransform CreateStretchMiddle(RectTransform parent, string name, float topInset, float bottomInset, float rightInset)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(PanelPadding, bottomInset);
        rt.offsetMax = new Vector2(-(PanelPadding + rightInset), -topInset);
        return rt;
    }

    /// <summary>
    /// Creates a centre-anchored, single-line label. Callers that pass a zero size then call
    /// StretchToParent to fill the parent instead.
    /// </summary>
    private TextMeshProUGUI CreateText(string name, Transform parent, Vector2 anchoredPosition, Vector2 size, float fontSize, Color color)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = size;
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// With anchors at the corners and a zero sizeDelta, the rect exactly covers its parent.
    /// </summary>
    private static void StretchToParent(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Keeps target showing the localized value for key from the "UI" table. The null check skips
    /// updates once the text object has been destroyed.
    /// </summary>
    private void BindLocalized(TMP_Text target, string key)
    {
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

    /// <summary>
    /// Only open views are rebuilt here; hidden views pick up the new prefix on the next Show,
    /// which always rebuilds.
    /// </summary>
    private void BindRatingPrefix()
    {
        LocalizedString localized = new LocalizedString("UI", "innovation_review_rating_prefix");
        LocalizedString.ChangeHandler handler = value =>
        {
            ratingPrefix = value;
            if (IsOpen)
            {
                Rebuild(currentFlowId, source); // schon gebaute Bewertungs-Chips mit dem neuen Präfix
            }
        };
        localized.StringChanged += handler;
        bindings.Add((localized, handler));
    }

    /// <summary>
    /// Clears the static instance only if it points to this object, then removes every
    /// StringChanged handler added by the Bind methods.
    /// </summary>
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
        foreach ((LocalizedString localizedString, LocalizedString.ChangeHandler handler) in bindings)
        {
            localizedString.StringChanged -= handler;
        }
        bindings.Clear();
    }

    /// <summary>
    /// Sits on each viewport and forwards only the vertical wheel delta of a scroll event to the
    /// callback set by the view builder.
    /// </summary>
    private class WheelPagingHandler : MonoBehaviour, IScrollHandler
    {
        public System.Action<float> onScroll;

        public void OnScroll(PointerEventData eventData)
        {
            onScroll?.Invoke(eventData.scrollDelta.y);
        }
    }

    /// <summary>
    /// Sits on each card and calls the callback only for left-button clicks; right and middle
    /// clicks are ignored.
    /// </summary>
    private class CardClickRelay : MonoBehaviour, IPointerClickHandler
    {
        public System.Action onLeftClick;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            onLeftClick?.Invoke();
        }
    }
}

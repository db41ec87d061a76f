/*
 * Runs a question-by-question questionnaire for one flow on its own overlay canvas (sort order
 * 100), created lazily as a single shared instance the first time Show is called. Show passes the
 * flow id, an optional start index and an optional question source to StartFlow, which starts at
 * the first unanswered question or hands straight off to InnovationFlowReviewPrompt. Two widget
 * sets, a docked one inside InnovationEmptyPanelView and a full-screen one, share one state
 * (current index, selected rating, edit mode); their answer inputs mirror each other and TAB
 * switches which one is visible. OnNext writes the answer through the source, then re-renders the
 * next question or closes and opens the review. Localized labels are bound through
 * LocalizedString.StringChanged and unbound in OnDestroy.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// Frage-für-Frage-Ansicht des Innovations-Fragebogens. Zwei
/// Ansichten auf dasselbe State-Objekt (TAB wechselt zwischen ihnen):
/// verkleinert ist der Dialog im EmptyPanel angedockt – die
/// Rating-Buttons passen sich der Panelbreite an; vollflaechig
/// fuellt er den Screen hinter einer abdunkelnden
/// Überlagerung. "Nächste Frage" schreibt die Antwort in die
/// Fragenquelle und springt zur naechsten Frage; nach
/// der letzten Frage schaltet der Dialog auf die
/// [InnovationFlowReviewPrompt]. Eine bereits beantwortete Frage
/// kann per [Show] mit Startindex erneut angesehen und geändert
/// werden.
///
/// Funktioniert in jeder Szene (überlagert alles, weil eigener
/// Canvas auf hoher Sort-Order) und wird lazy erzeugt. Alle Beschriftungen
/// kommen aus der Localization-Tabelle; Rating-Fragen haben diskrete
/// Optionen, pro Frage je nach Konfiguration ist die Antwort
/// freigestellt oder verpflichtend (Button deaktiviert
/// bis etwas eingegeben ist; Zeilenumbrueche per Enter).
/// </summary>
/// <remarks>
/// Die Flussanzeige zaehlt von 1
/// bis <c>Count</c>.
/// </remarks>
public class InnovationFlowPrompt : MonoBehaviour
{
    /// <summary>
    /// The one live prompt. It is set by CreateInstance on the first Show and cleared in OnDestroy,
    /// and only when the destroyed component is this one.
    /// </summary>
    private static InnovationFlowPrompt instance;

    private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.6f);
    private static readonly Color DialogColor = new Color(1f, 1f, 1f, 0.98f);
    private static readonly Color CloseColor = new Color(0.82f, 0.82f, 0.82f);
    private static readonly Color NextColor = new Color(0.20f, 0.55f, 0.90f);
    private static readonly Color NextDisabledColor = new Color(0.68f, 0.76f, 0.85f);
    private static readonly Color RatingColor = new Color(0.93f, 0.95f, 0.97f);
    private static readonly Color RatingSelectedColor = new Color(0.20f, 0.55f, 0.90f);
    private static readonly Color PlaceholderColor = new Color(0.20f, 0.20f, 0.20f, 0.5f);
    private static readonly Color InputBackground = new Color(0.93f, 0.95f, 0.97f);
    private static readonly Color InkColor = new Color(0.13f, 0.15f, 0.19f);
    /// <summary>
    /// Used as the dialog's size when it is built, and passed every frame to RenrirenScreenFit.Fit
    /// while the full view is visible.
    /// </summary>
    private static readonly Vector2 FullDialogSize = new Vector2(860f, 680f);
    private static readonly Vector2 FullButtonSize = new Vector2(220f, 64f);
    const float FullRatingButtonSpacing = 12f;
    static readonly Vector2 FullRatingButtonSize = new Vector2(130f, 56f);
    /// <summary>
    /// Docked layout metrics. The viewport insets in BuildDockedScrollView are built from these: 14
    /// padding + 28 header + 10 spacing = 52 at the top, and 14 + 46 footer + 10 = 70 at the
    /// bottom.
    /// </summary>
    const float DockedPanelPadding = 14f;
    const float DockedHeaderHeight = 28f;
    const float DockedFooterHeight = 46f;
    const float DockedSectionSpacing = 10f;
    const float DockedRatingButtonSpacing = 8f;
    const float DockedRatingButtonMinWidth = 50f;
    /// <summary>
    /// The width the docked rating row is sized against. For 5 options with 8 spacing, each button
    /// is (330 - 4*8) / 5 = 59.6 wide.
    /// </summary>
    const float DockedContentWidth = 330f;
    const float DockedAnswerFieldHeight = 110f;
    static readonly Vector2 DockedCloseButtonSize = new Vector2(64f, 26f);
    static readonly Vector2 DockedRatingButtonSize = new Vector2(96f, 40f);

    /// <summary>
    /// Flow whose answers are read and written through source. Set on each StartFlow.
    /// </summary>
    Guid flowId;
    IFlowQuestionSource source;
    /// <summary>
    /// Index of the question shown in both views. RenderQuestion sets it before anything reads it
    /// for progress or answers.
    /// </summary>
    int currentQuestionIndex;
    /// <summary>
    /// Zero-based index of the highlighted rating option, or -1 for none. It is not persisted until
    /// OnNext turns it into the rating string.
    /// </summary>
    int selectedRatingIndex = -1;
    /// <summary>
    /// True when Show was given an explicit start index. The button then reads "save", and OnNext
    /// closes after this one answer instead of advancing.
    /// </summary>
    bool editSingleQuestion;
    /// <summary>
    /// Which of the two views is meant to be visible. SetShowingFull forces it to true when no
    /// docked view exists.
    /// </summary>
    bool showingFull;

    // Mutually exclusive views of the same flow state; TAB toggles.
    private class Widgets
    {
        public GameObject root;
        public RectTransform dialogRect;
        public TextMeshProUGUI progressText;
        public TextMeshProUGUI questionText;
        public RectTransform ratingRow;
        public LayoutElement ratingRowLayout;
        public TMP_InputField answerInput;
        public TextMeshProUGUI answerPlaceholderText;
        public Button nextButton;
        public Image nextButtonImage;
        public TextMeshProUGUI nextButtonLabel;
        public readonly List<Button> ratingButtons = new List<Button>();
    }
    /// <summary>
    /// Always assigned by Build. When the empty panel was missing, its fields stay null, so every
    /// use checks the individual widgets.
    /// </summary>
    Widgets docked;
    /// <summary>
    /// Always fully built, so its widgets are used without null checks.
    /// </summary>
    Widgets full;

    // Status words of the "%1 of %2" progress line, re-bound on every
    // language change like all other labels (the prompt lives across a
    // whole scene session, so static binds would freeze on the first
    // language)
    string progressPrefix = "";
    /// <summary>
    /// Filled by the localization handlers; they stay empty until the first StringChanged callback
    /// arrives.
    /// </summary>
    string progressSeparator = "";
    string nextLabelText = "";
    string saveLabelText = "";
    /// <summary>
    /// Each localized string is kept with its handler so OnDestroy can unsubscribe exactly the
    /// delegate it subscribed.
    /// </summary>
    readonly List<(LocalizedString localized, LocalizedString.ChangeHandler handler)> bindings
        = new List<(LocalizedString, LocalizedString.ChangeHandler)>();

    /// <summary>
    /// Kept apart from bindings because its key comes from the current source and is replaced on
    /// every StartFlow.
    /// </summary>
    LocalizedString placeholderLocalized;
    LocalizedString.ChangeHandler placeholderHandler;

    /// <summary>
    /// Starts or reopens the prompt for <paramref name="flowId"/>. Switches
    /// between docked view and full screen with TAB. Starts at the first
    /// unanswered question, or at
    /// <paramref name="startAtQuestionIndex"/> for editing an already
    /// answered one.
    /// </summary>
    public static void Show(Guid flowId, int? startAtQuestionIndex = null,
        IFlowQuestionSource source = null)
    {
        // Lazy creation. Canvas, views and bindings are built once and reused by later calls.
        if (instance == null)
        {
            instance = CreateInstance();
        }
        // On an existing instance this overwrites flow, source, index and edit mode, so a second
        // Show replaces whatever flow was open.
        instance.StartFlow(flowId, startAtQuestionIndex, source);
    }

    /// <summary>Closes any visible view of the prompt.</summary>
    public static void Close()
    {
        if (instance == null)
        {
            return;
        }
        // Close only hides the roots. Nothing is destroyed, and a later StartFlow re-renders the
        // question into the same widgets.
        if (instance.docked?.root != null)
        {
            instance.docked.root.SetActive(false);
        }
        if (instance.full?.root != null)
        {
            instance.full.root.SetActive(false);
        }
    }

    /// <summary>True while a view is visible.</summary>
    public static bool IsOpen =>
        instance != null &&
        ((instance.docked?.root != null && instance.docked.root.activeSelf) ||
         (instance.full?.root != null && instance.full.root.activeSelf));

    void Update()
    {
        // Returning here while closed keeps TAB from reopening a hidden prompt.
        if (!IsOpen)
        {
            return;
        }
        // Refits the full dialog every frame while it is visible.
        if (showingFull && full?.dialogRect != null)
        {
            RenrirenScreenFit.Fit(full.dialogRect, FullDialogSize);
        }
        // TAB flips the view. When there is no docked view, SetShowingFull keeps the full one up.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            SetShowingFull(!showingFull);
        }
    }

    /// <summary>
    /// Uses Unity's overloaded null check, so this also becomes false if the empty panel, and with
    /// it the docked root, has been destroyed.
    /// </summary>
    bool DockedAvailable => docked?.root != null;

    void SetShowingFull(bool value)
    {
        // Example: with no docked view, SetShowingFull(false) still gives showingFull = false ||
        // true = true, so the only existing view never goes dark.
        showingFull = value || !DockedAvailable;
        // After this step exactly one existing root is active: docked when showingFull is false,
        // full when it is true.
        if (DockedAvailable)
        {
            docked.root.SetActive(!showingFull);
        }
        if (full?.root != null)
        {
            full.root.SetActive(showingFull);
        }
    }

    void StartFlow(Guid targetFlowId, int? startAtQuestionIndex,
        IFlowQuestionSource questionSource)
    {
        flowId = targetFlowId;
        // With no source given, the shared InnovationQuestionSource is used.
        source = questionSource ?? InnovationQuestionSource.Instance;
        // Must run before rendering, because the placeholder key depends on the source that was
        // just chosen.
        RebindPlaceholder();
        editSingleQuestion = startAtQuestionIndex.HasValue;

        // An explicit index is used as given, even if that question is already answered. Without
        // one, the scan returns -1 when every question is answered or the source is empty.
        int index = startAtQuestionIndex ?? FindFirstUnansweredIndex();
        if (index < 0)
        {
            // Nothing left to ask: hide both views and go directly to the review.
            Close();
            InnovationFlowReviewPrompt.Show(flowId, source);
            return;
        }
        // Each start opens the full view, even when a docked view exists.
        SetShowingFull(true);
        RenderQuestion(index);
    }

    /// <summary>
    /// Linear scan in question order. The first index the source reports as unanswered wins; -1
    /// means none.
    /// </summary>
    int FindFirstUnansweredIndex()
    {
        for (int i = 0; i < source.Count; i++)
        {
            if (!source.IsAnswered(flowId, i))
            {
                return i;
            }
        }
        return -1;
    }

    void RenderQuestion(int index)
    {
        // Set first, because RefreshProgressText and every later step read currentQuestionIndex.
        currentQuestionIndex = index;

        // progress line: "Frage X von Y" / "Question X of Y"
        RefreshProgressText();

        string body = source.GetBody(index);
        // The docked widget may be absent; the full one always exists.
        if (docked.questionText != null)
        {
            docked.questionText.text = body;
        }
        full.questionText.text = body;

        // The buttons must be rebuilt before the saved selection is applied, since the colour pass
        // walks the new button list.
        BuildRatingButtons(source.GetOptions(index));
        string savedRating = source.GetRating(flowId, index);
        // Ratings are stored as the option index in text. Example: "2" highlights the third
        // button; an empty or non-numeric value gives -1, and no button is highlighted.
        selectedRatingIndex = int.TryParse(savedRating, out int saved)
            ? saved
            : -1;
        RefreshRatingButtonColors();

        // was Antwort schon übernommen – wird von der Prüfansicht zum
        // Ändern aufgerufen
        string savedText = source.GetText(flowId, index);
        if (docked.answerInput != null)
        {
            docked.answerInput.text = savedText;
        }
        // Both inputs get the same text. The sync listeners compare before assigning, so they do
        // not bounce the value back and forth.
        full.answerInput.text = savedText;

        // Runs after the rating and text are restored, because CanAdvance reads both.
        UpdateNextButtonState();
        RefreshNextButtonLabel();
        // Forces the docked content to re-measure now, so the scroll area's height matches the new
        // question text and rating row in this frame.
        if (dockedContentRoot != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(dockedContentRoot);
        }
    }

    void RefreshProgressText()
    {
        // Localization handlers bound during Build can run before any flow has started, while
        // source is still null. This guard turns those early calls into no-ops.
        if (docked == null || source == null)
        {
            return;
        }
        // Example: prefix "Question", separator "of", index 2 and Count 5 give "Question 3 of 5".
        string progress =
            $"{progressPrefix} {currentQuestionIndex + 1} " +
            $"{progressSeparator} {source.Count}";
        if (docked.progressText != null)
        {
            docked.progressText.text = progress;
        }
        full.progressText.text = progress;
    }

    void OnNext()
    {
        // Applies the same rule that drives the button's interactable state.
        if (!CanAdvance())
        {
            return;
        }

        bool ratingRequired = source.RequiresRating(currentQuestionIndex);
        // A rating is stored only for questions that require one and only when an option is
        // picked. Otherwise an empty string is written, even if a selection is left over from
        // another question.
        string rating = ratingRequired && selectedRatingIndex >= 0
            ? selectedRatingIndex.ToString()
            : string.Empty;
        // Text comes from the visible view. The two inputs are kept equal, so either would give
        // the same value.
        source.SetAnswer(flowId, currentQuestionIndex, rating,
            ActiveAnswerText);

        // Edit mode saves one answer and stops. The review is re-shown only when it is already
        // open, so it reflects the change.
        if (editSingleQuestion)
        {
            Close();
            if (InnovationFlowReviewPrompt.IsOpen)
            {
                InnovationFlowReviewPrompt.Show(flowId, source);
            }
            return;
        }

        // Advances strictly to the next index, whether or not that question was answered before.
        int nextIndex = currentQuestionIndex + 1;
        // Past the last question the flow ends in the review.
        if (nextIndex >= source.Count)
        {
            Close();
            InnovationFlowReviewPrompt.Show(flowId, source);
        }
        else
        {
            RenderQuestion(nextIndex);
        }
    }

    /// <summary>Answer draft of the visible view.</summary>
    string ActiveAnswerText =>
        (showingFull ? full : docked).answerInput.text;

    bool CanAdvance()
    {
        // Optional questions may always advance, even with no rating and no text.
        if (source.IsAnswerOptional(currentQuestionIndex))
        {
            return true;
        }
        // Questions without a rating need non-blank text. "   " is rejected, "a" is accepted.
        if (!source.RequiresRating(currentQuestionIndex))
        {
            // required free text: not empty or whitespace only
            return !string.IsNullOrWhiteSpace(ActiveAnswerText);
        }
        // Rating questions need a picked option. Their text is not checked here.
        return selectedRatingIndex >= 0;
    }

    void UpdateNextButtonState()
    {
        bool interactable = CanAdvance();
        foreach (Widgets v in Views)
        {
            if (v.nextButton != null)
            {
                v.nextButton.interactable = interactable;
            }
            if (v.nextButtonImage != null)
            {
                // Button colour is set by hand, so a disabled button shows NextDisabledColor
                // instead of only Unity's tint.
                v.nextButtonImage.color = interactable
                    ? NextColor
                    : NextDisabledColor;
            }
        }
    }

    /// <summary>
    /// Yields each widget set that exists. A docked set can still have null widgets, so callers
    /// check the fields as well.
    /// </summary>
    IEnumerable<Widgets> Views
    {
        get
        {
            if (docked != null) yield return docked;
            if (full != null) yield return full;
        }
    }

    void BuildRatingButtons(string[] options)
    {
        // Docked buttons get widths that fit the panel; full-screen buttons use the fixed size.
        // Here "wrap" only selects the docked sizing.
        BuildRatingButtonsFor(docked, options, wrap: true);
        BuildRatingButtonsFor(full, options, wrap: false);
    }

    void BuildRatingButtonsFor(Widgets v, string[] options, bool wrap)
    {
        // True for the docked set when it was not built; there is then no row to fill.
        if (v.ratingRow == null)
        {
            return;
        }
        // Object.Destroy removes the old buttons at the end of the frame. Clearing the list right
        // away keeps colour and state passes off them.
        foreach (Button button in v.ratingButtons)
        {
            if (button != null)
            {
                UnityEngine.Object.Destroy(button.gameObject);
            }
        }
        v.ratingButtons.Clear();
        // No options: the docked row collapses to zero height, so the layout group leaves no gap
        // for it.
        if (options == null || options.Length == 0)
        {
            if (v.ratingRowLayout != null)
            {
                v.ratingRowLayout.preferredHeight =
                    v.ratingRowLayout.minHeight = 0f;
            }
            return;
        }

        float spacing = wrap ? DockedRatingButtonSpacing : FullRatingButtonSpacing;
        Vector2 buttonSize;
        if (wrap)
        {
            // Width is the content width minus the gaps, split evenly, but never under 50.
            // Example: 7 options give (330 - 6*8) / 7 ≈ 40.3, so 50 is used and the row is 7*50 +
            // 6*8 = 398 wide.
            float fitWidth =
                (DockedContentWidth - (options.Length - 1) * spacing) / options.Length;
            buttonSize = new Vector2(
                Mathf.Max(DockedRatingButtonMinWidth, fitWidth),
                DockedRatingButtonSize.y);
        }
        else
        {
            buttonSize = FullRatingButtonSize;
        }

        // Centres the row on the parent's middle. Example, full view with 5 options: total 5*130 +
        // 4*12 = 698, so startX = -349 + 65 = -284, and buttons sit at -284, -142, 0, 142, 284.
        float startX =
            -((options.Length * buttonSize.x) +
              ((options.Length - 1) * spacing)) * 0.5f +
            buttonSize.x * 0.5f;
        for (int i = 0; i < options.Length; i++)
        {
            // A per-iteration copy for the click closure. The for-loop variable i is shared across
            // iterations, so capturing it would give every button the final count.
            int optionIndex = i;
            float x = startX + i * (buttonSize.x + spacing);
            RectTransform buttonRect = CreateRect(
                "Rating" + i, v.ratingRow,
                new Vector2(x, 0f), buttonSize);

            Image image = buttonRect.gameObject.AddComponent<Image>();
            image.sprite = UISprites.RoundedRect;
            image.type = Image.Type.Sliced;

            Button button = buttonRect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => SelectRating(optionIndex));

            TextMeshProUGUI label = CreateText(
                "Label", buttonRect, Vector2.zero, Vector2.zero,
                wrap ? 15f : 22f, InkColor);
            StretchToParent(label.transform as RectTransform);
            label.alignment = TextAlignmentOptions.Center;
            label.text = options[i];
            v.ratingButtons.Add(button);
        }
        // Only the docked row lives in a layout group and needs a height. The full row has a fixed
        // size.
        if (wrap && v.ratingRowLayout != null)
        {
            v.ratingRowLayout.preferredHeight =
                v.ratingRowLayout.minHeight = buttonSize.y;
        }
    }

    /// <summary>
    /// Only changes the in-memory selection and the visuals. The rating is persisted by OnNext.
    /// </summary>
    void SelectRating(int optionIndex)
    {
        selectedRatingIndex = optionIndex;
        RefreshRatingButtonColors();
        UpdateNextButtonState();
    }

    void RefreshRatingButtonColors()
    {
        foreach (Widgets v in Views)
        {
            for (int i = 0; i < v.ratingButtons.Count; i++)
            {
                if (v.ratingButtons[i].targetGraphic is Image image)
                {
                    // A selection of -1, or an index beyond the current button count, leaves every
                    // button in the normal colour.
                    image.color = i == selectedRatingIndex
                        ? RatingSelectedColor
                        : RatingColor;
                }
            }
        }
    }

    static InnovationFlowPrompt CreateInstance()
    {
        // The host is not marked persistent, so unloading its scene destroys it. OnDestroy then
        // clears instance, and the next Show builds a fresh prompt.
        GameObject host = new GameObject(
            "InnovationFlowPromptCanvas", typeof(RectTransform));
        Canvas canvas = host.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 100;
        CanvasScaler scaler = host.AddComponent<CanvasScaler>();
        // Scales UI sizes against 1920x1080, weighing width and height equally, so the fixed pixel
        // sizes used here scale with the screen.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        // Without a raycaster on this canvas, none of its buttons or inputs would receive clicks.
        host.AddComponent<GraphicRaycaster>();

        InnovationFlowPrompt prompt =
            host.AddComponent<InnovationFlowPrompt>();
        // Built before the component is returned, so StartFlow always finds both widget sets.
        prompt.Build(host.transform);
        return prompt;
    }

    void Build(Transform canvasTransform)
    {
        // Docked is built first. Handlers that fire while the full view is being built then find
        // docked assigned, while full is still null.
        docked = BuildDocked();
        full = BuildFull(canvasTransform);
        // Mirroring is wired only when both inputs exist; without a docked view, nothing needs
        // syncing.
        if (docked.answerInput != null && full.answerInput != null)
        {
            WireAnswerSync(docked, full);
            WireAnswerSync(full, docked);
        }
        if (docked.root != null)
        {
            docked.root.SetActive(false);
        }
        // Both views start hidden. StartFlow decides which one to show.
        full.root.SetActive(false);
    }

    void WireAnswerSync(Widgets from, Widgets to)
    {
        from.answerInput.onValueChanged.AddListener(text =>
        {
            // The comparison stops the two mirrored listeners from echoing each other's writes
            // forever.
            if (to.answerInput.text != text)
            {
                to.answerInput.text = text;
            }
            // Re-evaluates on every edit, so required text questions enable the button as soon as
            // non-blank text appears.
            UpdateNextButtonState();
        });
    }

    // ----- docked (small) view -------------------------------------

    Widgets BuildDocked()
    {
        Widgets v = new Widgets();
        // The panel is looked up once, at creation. If it is missing, the returned set has only
        // null fields and the prompt is full-screen only.
        if (InnovationEmptyPanelView.Instance == null)
        {
            Debug.LogWarning(
                "[Map] InnovationEmptyPanelView nicht gefunden – der " +
                "Fragebogen kann nicht angedockt werden, nur die " +
                "vollflächige Ansicht (TAB) bleibt nutzbar.");
            return v;
        }
        RectTransform emptyPanel = (RectTransform)
            InnovationEmptyPanelView.Instance.transform;

        v.root = new GameObject(
            "InnovationFlowPromptDocked", typeof(RectTransform));
        RectTransform root = (RectTransform)v.root.transform;
        root.SetParent(emptyPanel, false);
        // The docked view covers the whole empty panel.
        StretchToParent(root);

        Image background = v.root.AddComponent<Image>();
        background.sprite = UISprites.RoundedRect;
        background.type = Image.Type.Sliced;
        background.color = DialogColor;

        BuildDockedHeader(v, root);
        BuildDockedFooter(v, root);
        BuildDockedScrollView(v, root);
        return v;
    }

    void BuildDockedHeader(Widgets v, RectTransform parent)
    {
        // Header strip starting 14 below the panel's top edge. CreateStretchTop trims 14 on each
        // side.
        RectTransform header = CreateStretchTop(
            parent, "Header", DockedHeaderHeight, DockedPanelPadding);

        RectTransform closeRect = new GameObject(
            "CloseButton", typeof(RectTransform)).GetComponent<RectTransform>();
        closeRect.SetParent(header, false);
        // Right-anchored and vertically centred in the header.
        closeRect.anchorMin = closeRect.anchorMax = new Vector2(1f, 0.5f);
        closeRect.pivot = new Vector2(1f, 0.5f);
        closeRect.anchoredPosition = Vector2.zero;
        closeRect.sizeDelta = DockedCloseButtonSize;
        Image closeImage = closeRect.gameObject.AddComponent<Image>();
        closeImage.sprite = UISprites.RoundedRect;
        closeImage.type = Image.Type.Sliced;
        closeImage.color = CloseColor;
        Button closeButton = closeRect.gameObject.AddComponent<Button>();
        closeButton.targetGraphic = closeImage;
        closeButton.onClick.AddListener(Close);
        TextMeshProUGUI closeLabel = CreateText(
            "Label", closeRect, Vector2.zero, Vector2.zero, 15f, Color.black);
        StretchToParent(closeLabel.transform as RectTransform);
        closeLabel.alignment = TextAlignmentOptions.Center;
        BindLocalized(closeLabel, "close");

        RectTransform progressRect = new GameObject(
            "Progress", typeof(RectTransform)).GetComponent<RectTransform>();
        progressRect.SetParent(header, false);
        progressRect.anchorMin = Vector2.zero;
        progressRect.anchorMax = Vector2.one;
        progressRect.offsetMin = Vector2.zero;
        // Progress text fills the header except the close button's width plus an 8-unit gap (64 +
        // 8 = 72 on the right). Long text is cut with an ellipsis instead of wrapping.
        progressRect.offsetMax = new Vector2(
            -(DockedCloseButtonSize.x + 8f), 0f);
        v.progressText = progressRect.gameObject.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(v.progressText);
        v.progressText.fontSize = 15f;
        v.progressText.color = InkColor;
        v.progressText.fontStyle = FontStyles.Bold;
        v.progressText.alignment =
            TextAlignmentOptions.Left | TextAlignmentOptions.Midline;
        v.progressText.textWrappingMode = TextWrappingModes.NoWrap;
        v.progressText.overflowMode = TextOverflowModes.Ellipsis;
        v.progressText.raycastTarget = false;
    }

    void BuildDockedFooter(Widgets v, RectTransform parent)
    {
        RectTransform footer = CreateStretchBottom(
            parent, "Footer", DockedFooterHeight, DockedPanelPadding);

        // The footer strip is itself the next button: image and button sit on the 46-high strip,
        // 14 above the panel's bottom.
        Image nextImage = footer.gameObject.AddComponent<Image>();
        nextImage.sprite = UISprites.RoundedRect;
        nextImage.type = Image.Type.Sliced;
        nextImage.color = NextColor;
        v.nextButton = footer.gameObject.AddComponent<Button>();
        v.nextButton.targetGraphic = nextImage;
        v.nextButton.onClick.AddListener(OnNext);
        v.nextButtonImage = nextImage;

        v.nextButtonLabel = CreateText(
            "Label", footer, Vector2.zero, Vector2.zero, 20f, Color.white);
        StretchToParent(v.nextButtonLabel.transform as RectTransform);
        v.nextButtonLabel.alignment = TextAlignmentOptions.Center;
    }

    /// <summary>
    /// Set only when the docked view is built. RenderQuestion uses it to force a layout pass.
    /// </summary>
    RectTransform dockedContentRoot;

    void BuildDockedScrollView(Widgets v, RectTransform parent)
    {
        RectTransform viewportRect = CreateStretchMiddle(
            parent, "Viewport", topInset: 52f, bottomInset: 70f);
        viewportRect.gameObject.AddComponent<RectMask2D>();
        // A transparent image that still receives raycasts, so dragging and scrolling work over
        // empty parts of the viewport.
        Image viewportImage = viewportRect.gameObject.AddComponent<Image>();
        viewportImage.color = new Color(0f, 0f, 0f, 0f);
        viewportImage.raycastTarget = true;

        dockedContentRoot = new GameObject(
            "Content", typeof(RectTransform)).GetComponent<RectTransform>();
        dockedContentRoot.SetParent(viewportRect, false);
        // Content is pinned to the viewport's top and stretched to its width. The size fitter sets
        // its height from the stacked children, which is what the scroll range is based on.
        dockedContentRoot.anchorMin = new Vector2(0f, 1f);
        dockedContentRoot.anchorMax = new Vector2(1f, 1f);
        dockedContentRoot.pivot = new Vector2(0.5f, 1f);
        dockedContentRoot.anchoredPosition = Vector2.zero;
        dockedContentRoot.sizeDelta = Vector2.zero;

        VerticalLayoutGroup layout = dockedContentRoot.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(0, 0, 0, 0);
        layout.spacing = DockedSectionSpacing;
        // Children stack in the order they are created: question text, rating row, answer field.
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        ContentSizeFitter fitter = dockedContentRoot.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        v.questionText = CreateText(
            "Question", dockedContentRoot, Vector2.zero, Vector2.zero,
            20f, Color.black);
        v.questionText.alignment =
            TextAlignmentOptions.TopLeft;
        // The layout group controls size, so the question's preferred height grows with wrapped
        // lines and pushes the later sections down.
        v.questionText.textWrappingMode = TextWrappingModes.Normal;

        v.ratingRow = new GameObject(
            "RatingRow", typeof(RectTransform)).GetComponent<RectTransform>();
        v.ratingRow.SetParent(dockedContentRoot, false);
        // Starts with no height. BuildRatingButtonsFor sets it to the button height, or to 0 when
        // a question has no options.
        v.ratingRowLayout = v.ratingRow.gameObject.AddComponent<LayoutElement>();

        BuildDockedAnswerField(v, dockedContentRoot);

        // Added after the content exists, so content and viewport can be linked right away.
        ScrollRect scroll = viewportRect.gameObject.AddComponent<ScrollRect>();
        scroll.content = dockedContentRoot;
        scroll.viewport = viewportRect;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 24f;
    }

    void BuildDockedAnswerField(Widgets v, RectTransform parent)
    {
        RectTransform fieldRect = new GameObject(
            "AnswerInputField", typeof(RectTransform)).GetComponent<RectTransform>();
        fieldRect.SetParent(parent, false);
        LayoutElement fieldLayout = fieldRect.gameObject.AddComponent<LayoutElement>();
        // Fixed 110 height, so the field keeps its size however long the answer gets.
        fieldLayout.preferredHeight = fieldLayout.minHeight =
            DockedAnswerFieldHeight;

        Image fieldImage = fieldRect.gameObject.AddComponent<Image>();
        fieldImage.sprite = UISprites.RoundedRect;
        fieldImage.type = Image.Type.Sliced;
        fieldImage.color = InputBackground;

        RectTransform textAreaRect = new GameObject(
            "Text Area", typeof(RectTransform)).GetComponent<RectTransform>();
        textAreaRect.SetParent(fieldRect, false);
        textAreaRect.anchorMin = Vector2.zero;
        textAreaRect.anchorMax = Vector2.one;
        // Text area is inset 10 left, 10 right and 6 top and bottom inside the field background.
        textAreaRect.offsetMin = new Vector2(DockedSectionSpacing, 6f);
        textAreaRect.offsetMax = new Vector2(-10f, -6f);
        textAreaRect.gameObject.AddComponent<RectMask2D>();

        // Created before the input text, so it is drawn underneath it.
        TextMeshProUGUI placeholder = CreateText(
            "Placeholder", textAreaRect, Vector2.zero, Vector2.zero, 18f,
            PlaceholderColor);
        StretchToParent(placeholder.transform as RectTransform);
        placeholder.alignment = TextAlignmentOptions.TopLeft;
        placeholder.textWrappingMode = TextWrappingModes.Normal;
        placeholder.fontStyle = FontStyles.Italic;
        v.answerPlaceholderText = placeholder;

        TextMeshProUGUI input = CreateText(
            "Text", textAreaRect, Vector2.zero, Vector2.zero, 18f, Color.black);
        StretchToParent(input.transform as RectTransform);
        input.alignment = TextAlignmentOptions.TopLeft;
        input.textWrappingMode = TextWrappingModes.Normal;

        v.answerInput = fieldRect.gameObject.AddComponent<TMP_InputField>();
        v.answerInput.targetGraphic = fieldImage;
        v.answerInput.textViewport = textAreaRect;
        v.answerInput.textComponent = input;
        v.answerInput.placeholder = placeholder;
        // Enter inserts a line break instead of submitting the field.
        v.answerInput.lineType = TMP_InputField.LineType.MultiLineNewline;
    }

    // ----- full (fullscreen) view ----------------------------------

    Widgets BuildFull(Transform canvasTransform)
    {
        Widgets v = new Widgets();

        v.root = new GameObject("Panel", typeof(RectTransform));
        RectTransform root = (RectTransform)v.root.transform;
        root.SetParent(canvasTransform, false);
        // Fills the whole canvas with the 60 % black overlay. The overlay's image also catches
        // clicks meant for UI behind it.
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        root.sizeDelta = Vector2.zero;
        v.root.AddComponent<Image>().color = OverlayColor;

        // Centred 860x680 dialog. The vertical offsets below (292, 174, 40, -67, -184) place the
        // rows relative to its middle.
        RectTransform dialog = CreateRect(
            "Dialog", root, Vector2.zero, FullDialogSize);
        v.dialogRect = dialog;
        Image dialogImage = dialog.gameObject.AddComponent<Image>();
        dialogImage.sprite = UISprites.RoundedRect;
        dialogImage.type = Image.Type.Sliced;
        dialogImage.color = DialogColor;

        // progress line "Question X of Y"
        v.progressText = CreateText(
            "Progress", dialog, new Vector2(0f, 292f),
            new Vector2(700f, 36f), 20f, InkColor);
        v.progressText.alignment = TextAlignmentOptions.Center;
        v.progressText.fontStyle = FontStyles.Bold;
        // status words are part of the row – language changes update them
        // here too
        BindProgressWords();

        v.questionText = CreateText(
            "Question", dialog, new Vector2(0f, 174f),
            new Vector2(780f, 180f), 27f, Color.black);
        v.questionText.alignment = TextAlignmentOptions.Center;
        v.questionText.textWrappingMode = TextWrappingModes.Normal;

        // discrete rating options, rebuilt per question
        v.ratingRow = CreateRect(
            "RatingRow", dialog, new Vector2(0f, 40f), new Vector2(780f, 56f));

        BuildFullAnswerField(v, dialog);

        // Close sits left of centre and Next at the mirrored right position.
        BuildFullButton(dialog, "CloseButton", new Vector2(-200f, -184f),
            CloseColor, Color.black, "close")
            .onClick.AddListener(Close);

        BuildFullNextButton(v, dialog);

        return v;
    }

    void BuildFullNextButton(Widgets v, RectTransform dialog)
    {
        RectTransform buttonRect = CreateRect(
            "NextButton", dialog, new Vector2(200f, -184f), FullButtonSize);
        Image image = buttonRect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = NextColor;
        v.nextButton = buttonRect.gameObject.AddComponent<Button>();
        v.nextButton.targetGraphic = image;
        v.nextButton.onClick.AddListener(OnNext);
        v.nextButtonImage = image;

        v.nextButtonLabel = CreateText(
            "Label", buttonRect, Vector2.zero, Vector2.zero, 26f, Color.white);
        StretchToParent(v.nextButtonLabel.transform as RectTransform);
        v.nextButtonLabel.alignment = TextAlignmentOptions.Center;
        // label swaps between "Next"/"Save" depending on edit mode
        BindNextLabels();
        // Full is not assigned yet at this point, so this only reaches the docked label.
        // RenderQuestion writes the label to both views once a flow starts.
        RefreshNextButtonLabel();
    }

    void BuildFullAnswerField(Widgets v, RectTransform dialog)
    {
        RectTransform fieldRect = CreateRect(
            "AnswerInputField", dialog, new Vector2(0f, -67f),
            new Vector2(700f, 130f));
        Image fieldImage = fieldRect.gameObject.AddComponent<Image>();
        fieldImage.sprite = UISprites.RoundedRect;
        fieldImage.type = Image.Type.Sliced;
        fieldImage.color = InputBackground;

        RectTransform textAreaRect = CreateRect(
            "Text Area", fieldRect, new Vector2(0f, -0.5f), Vector2.zero);
        textAreaRect.anchorMin = Vector2.zero;
        textAreaRect.anchorMax = Vector2.one;
        // Shrinks the text area by 24 in width and 16 in height, leaving a 12 by 8 margin inside
        // the field.
        textAreaRect.sizeDelta = new Vector2(-24f, -16f);
        textAreaRect.gameObject.AddComponent<RectMask2D>();

        TextMeshProUGUI placeholder = CreateText(
            "Placeholder", textAreaRect, Vector2.zero, Vector2.zero, 24f,
            PlaceholderColor);
        StretchToParent(placeholder.transform as RectTransform);
        placeholder.alignment = TextAlignmentOptions.TopLeft;
        placeholder.textWrappingMode = TextWrappingModes.Normal;
        placeholder.fontStyle = FontStyles.Italic;
        v.answerPlaceholderText = placeholder;

        TextMeshProUGUI input = CreateText(
            "Text", textAreaRect, Vector2.zero, Vector2.zero, 24f, Color.black);
        StretchToParent(input.transform as RectTransform);
        input.alignment = TextAlignmentOptions.TopLeft;
        input.textWrappingMode = TextWrappingModes.Normal;

        v.answerInput = fieldRect.gameObject.AddComponent<TMP_InputField>();
        v.answerInput.targetGraphic = fieldImage;
        v.answerInput.textViewport = textAreaRect;
        v.answerInput.textComponent = input;
        v.answerInput.placeholder = placeholder;
        v.answerInput.lineType = TMP_InputField.LineType.MultiLineNewline;
    }

    void RebindPlaceholder()
    {
        // Drops the previous source's subscription, so only one placeholder handler is active at a
        // time.
        if (placeholderLocalized != null && placeholderHandler != null)
        {
            placeholderLocalized.StringChanged -= placeholderHandler;
        }
        // The key comes from the source, so flows with different sources can show different
        // placeholder prompts.
        placeholderLocalized = new LocalizedString("UI", source.PlaceholderKey);
        // Both views get the same placeholder; a view without a field is skipped.
        placeholderHandler = value =>
        {
            if (docked?.answerPlaceholderText != null)
            {
                docked.answerPlaceholderText.text = value;
            }
            if (full?.answerPlaceholderText != null)
            {
                full.answerPlaceholderText.text = value;
            }
        };
        placeholderLocalized.StringChanged += placeholderHandler;
    }

    /// <summary>
    /// Returns the button so the caller can attach its click action. The label is bound to the
    /// localization key.
    /// </summary>
    Button BuildFullButton(RectTransform dialog, string name,
        Vector2 position, Color color, Color labelColor, string labelKey)
    {
        RectTransform rect = CreateRect(name, dialog, position, FullButtonSize);
        Image image = rect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = color;
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;

        TextMeshProUGUI label = CreateText(
            "Label", rect, Vector2.zero, Vector2.zero, 26f, labelColor);
        StretchToParent(label.transform as RectTransform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, labelKey);

        return button;
    }

    static RectTransform CreateRect(string name, RectTransform parent,
        Vector2 anchoredPosition, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        // Centred anchors and pivot, so anchoredPosition is an offset from the parent's centre and
        // size is absolute.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;
        return rect;
    }

    static RectTransform CreateStretchTop(RectTransform parent, string name,
        float height, float topOffset)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        // Anchored to the top edge and moved down by topOffset. The width is the parent's minus
        // 28, i.e. 14 on each side.
        rect.anchoredPosition = new Vector2(0f, -topOffset);
        rect.sizeDelta = new Vector2(-28f, height);
        return rect;
    }

    static RectTransform CreateStretchBottom(RectTransform parent, string name,
        float height, float bottomOffset)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        // Mirror of CreateStretchTop for the bottom edge: raised by bottomOffset and inset 14 on
        // each side.
        rect.anchoredPosition = new Vector2(0f, bottomOffset);
        rect.sizeDelta = new Vector2(-28f, height);
        return rect;
    }

    static RectTransform CreateStretchMiddle(RectTransform parent, string name,
        float topInset, float bottomInset)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Stretches in both directions with a 14 side inset and the given top and bottom insets.
        rect.offsetMin = new Vector2(14f, bottomInset);
        rect.offsetMax = new Vector2(-14f, -topInset);
        return rect;
    }

    TextMeshProUGUI CreateText(string name, Transform parent,
        Vector2 anchoredPosition, Vector2 size, float fontSize, Color color)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        // Labels default to single-line and ignore raycasts, so they never steal clicks from the
        // button or input beneath. Callers turn wrapping back on where needed.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Fills the parent exactly: full anchors, no size change, no offset.
    /// </summary>
    static void StretchToParent(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
    }

    // ----- localized labels ---------------------------------------

    void BindLocalized(TMP_Text target, string key)
    {
        // All labels come from the "UI" table.
        LocalizedString localized = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            // Unity's null check skips labels that have already been destroyed.
            if (target != null)
            {
                target.text = value;
            }
        };
        localized.StringChanged += handler;
        // Recorded so OnDestroy can remove exactly this handler.
        bindings.Add((localized, handler));
    }

    /// <summary>Status-Wörter von „%1 von %2" mitbinden – sie werden bei jedem
    /// Sprachwechsel neu befüllt, genau wie alle anderen Stamm-Labels des
    /// Prompts (der lebt über eine ganze Sitzung, statische Labels
    /// würden also nach dem ersten Aufruf einfrieren).</summary>
    void BindProgressWords()
    {
        LocalizedString prefix = new LocalizedString(
            "UI", "innovation_progress_prefix");
        LocalizedString.ChangeHandler prefixHandler = value =>
        {
            progressPrefix = value;
            // Each word rebuilds the whole line right away. Before a flow starts, the guard in
            // RefreshProgressText makes this a no-op.
            RefreshProgressText();
        };
        prefix.StringChanged += prefixHandler;
        bindings.Add((prefix, prefixHandler));

        LocalizedString separator = new LocalizedString(
            "UI", "innovation_progress_separator");
        LocalizedString.ChangeHandler separatorHandler = value =>
        {
            progressSeparator = value;
            RefreshProgressText();
        };
        separator.StringChanged += separatorHandler;
        bindings.Add((separator, separatorHandler));
    }

    /// <summary>„Weiter"/„Speichern" beider Ansichten mitbinden; Anzeige
    /// entscheidet <see cref="RefreshNextButtonLabel"/> je nach Editmodus.</summary>
    void BindNextLabels()
    {
        LocalizedString next = new LocalizedString(
            "UI", "innovation_next");
        LocalizedString.ChangeHandler nextHandler = value =>
        {
            nextLabelText = value;
            RefreshNextButtonLabel();
        };
        next.StringChanged += nextHandler;
        bindings.Add((next, nextHandler));

        LocalizedString save = new LocalizedString(
            "UI", "innovation_save");
        LocalizedString.ChangeHandler saveHandler = value =>
        {
            saveLabelText = value;
            RefreshNextButtonLabel();
        };
        save.StringChanged += saveHandler;
        bindings.Add((save, saveHandler));
    }

    void RefreshNextButtonLabel()
    {
        // Edit mode shows the "save" text, a normal pass shows "next". Since editSingleQuestion
        // changes only in StartFlow, RenderQuestion's refresh is enough to switch it.
        string label = editSingleQuestion ? saveLabelText : nextLabelText;
        foreach (Widgets v in Views)
        {
            if (v.nextButtonLabel != null)
            {
                v.nextButtonLabel.text = label;
            }
        }
    }

    void OnDestroy()
    {
        // Clears the static reference only for the current instance, so the next Show creates a
        // new prompt.
        if (instance == this)
        {
            instance = null;
        }
        // Unsubscribes every stored handler, so localization callbacks stop reaching this
        // destroyed component's labels and fields.
        foreach ((LocalizedString localized,
                  LocalizedString.ChangeHandler handler) in bindings)
        {
            localized.StringChanged -= handler;
        }
        bindings.Clear();
        if (placeholderLocalized != null && placeholderHandler != null)
        {
            placeholderLocalized.StringChanged -= placeholderHandler;
        }
    }
}

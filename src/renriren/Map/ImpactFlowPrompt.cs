/*
 * Runs an impact questionnaire for one flow, identified by a Guid, one question at a time. It
 * keeps two parallel widget sets: a docked one inside ImpactEmptyPanelView's panel, built only
 * when that instance exists at creation, and a full-screen one on a dedicated overlay canvas. Show
 * creates the shared instance on first use, then StartFlow loads the questions, picks a start
 * index and renders that question into both views. TAB toggles which view is active. The answer
 * text is mirrored between the views and the rating index is shared by both. OnNext stores the
 * answer through RENRIRENManager, then moves to the next question, closes, or opens
 * ImpactFlowReviewPrompt.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization;

// Fragebogen zur Folgenabschätzung (Impact) eines Vorgangs.
//
// Zwei Ansichten desselben Fragebogens: angedockt im ImpactEmptyPanelView des Sachstandsblatts
// und vollflächig auf einem eigenen Overlay-Canvas. TAB schaltet jederzeit zwischen beiden um;
// ohne Andockziel bleibt nur die vollflächige Ansicht. FlowId + Frageindex sind der einzige Zustand.
//
// Steuerung:
// - Pro Frage: Bewertungsstufen (aus den Optionen der Frage) + frei formulierbare Antwort.
//   „Weiter“ wird erst aktiv, wenn eine Bewertung gesetzt ist bzw. bei Fragen ohne Bewertung
//   ein Antworttext vorliegt.
// - Nach der letzten Frage folgt die Übersicht (ImpactFlowReviewPrompt).
// - Wird eine einzelne Frage bearbeitet, speichert der Knopf und schließt den Bogen.

public class ImpactFlowPrompt : MonoBehaviour
{
    /// <summary>
    /// Shared instance, created on the first Show and reused by every later call. OnDestroy clears
    /// it only when the destroyed component is this instance.
    /// </summary>
    private static ImpactFlowPrompt instance;

    private const float FullRatingButtonSpacing = 12f;
    private const float DockedPanelPadding = 14f;
    private const float DockedHeaderHeight = 28f;
    private const float DockedFooterHeight = 46f;
    private const float DockedSectionSpacing = 10f;
    private const float DockedRatingButtonSpacing = 8f;
    private const float DockedRatingButtonMinWidth = 50f;
    /// <summary>
    /// Assumed inner width of the docked sheet, used only to compute docked rating button widths.
    /// The real width of the panel is never measured.
    /// </summary>
    private const float DockedContentWidth = 330f;
    private const float DockedAnswerFieldHeight = 110f;

    private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.6f);
    private static readonly Color DialogColor = new Color(1f, 1f, 1f, 0.98f);
    private static readonly Color CloseColor = new Color(0.82f, 0.82f, 0.82f);
    private static readonly Color NextColor = new Color(0.2f, 0.55f, 0.9f);
    private static readonly Color NextDisabledColor = new Color(0.68f, 0.76f, 0.85f);
    private static readonly Color RatingColor = new Color(0.93f, 0.95f, 0.97f);
    private static readonly Color RatingSelectedColor = new Color(0.2f, 0.55f, 0.9f);
    private static readonly Color PlaceholderColor = new Color(0.2f, 0.2f, 0.2f, 0.5f);
    private static readonly Color InputBackground = new Color(0.93f, 0.95f, 0.97f);
    private static readonly Color InkColor = new Color(0.13f, 0.15f, 0.19f);

    /// <summary>
    /// Used both to create the dialog and, each frame while the full view shows, as the size handed
    /// to RenrirenScreenFit.Fit.
    /// </summary>
    private static readonly Vector2 FullDialogSize = new Vector2(860f, 680f);
    private static readonly Vector2 FullButtonSize = new Vector2(220f, 64f);
    private static readonly Vector2 FullRatingButtonSize = new Vector2(130f, 56f);
    private static readonly Vector2 DockedCloseButtonSize = new Vector2(64f, 26f);
    private static readonly Vector2 DockedRatingButtonSize = new Vector2(96f, 40f);

    /// <summary>
    /// Flow whose answers are read and written. Every RENRIRENManager call pairs it with a question
    /// index.
    /// </summary>
    private System.Guid flowId;
    private ImpactQuestionData questionData;
    private int currentQuestionIndex;
    /// <summary>
    /// -1 means no rating is chosen. Otherwise it is an index into the current question's Options,
    /// and it is shared by the rating rows of both views.
    /// </summary>
    private int selectedRatingIndex = -1;
    /// <summary>
    /// True when Show received an explicit question index. OnNext then saves and closes instead of
    /// advancing, and the confirm button shows the save label.
    /// </summary>
    private bool editSingleQuestion;
    /// <summary>
    /// Which view is active. SetShowingFull forces it to true when no docked view exists, so
    /// ActiveAnswerText never reads from a docked view that was not built.
    /// </summary>
    private bool showingFull;

    /// <summary>
    /// After Build this is never null, but without a docked panel all of its members stay null.
    /// This is why every access to its members is null-checked.
    /// </summary>
    private Widgets docked;
    /// <summary>
    /// Always fully built, so code accesses its members without null checks.
    /// </summary>
    private Widgets full;

    // Container der zusammenhängenden Sachstandsanzeige im Docking-Panel
    private RectTransform dockedContentRoot;

    // Lokalisierte Wörter für Fortschrittstext und Weiter/Speichern-Knopf
    private string progressPrefix = "";
    /// <summary>
    /// These stay empty until the matching localization handler runs. Until then the progress text
    /// shows only the numbers and the button label is blank.
    /// </summary>
    private string progressSeparator = "";
    private string nextLabelText = "";
    private string saveLabelText = "";

    // Lokalisierungsbindungen; sie werden beim Zerstören wieder abgemeldet.
    private readonly List<(LocalizedString Source, LocalizedString.ChangeHandler Handler)> bindings = new();

    /// <summary>
    /// Each call restarts the flow on the same instance and reloads the question data. With no
    /// index it resumes at the first unanswered question; with an index it edits only that
    /// question.
    /// </summary>
    public static void Show(System.Guid flowId, int? startAtQuestionIndex = null)
    {
        // Unity's overloaded null check also catches a destroyed instance. In that case a new
        // canvas and component are built.
        if (instance == null)
        {
            instance = CreateInstance();
        }
        instance.StartFlow(flowId, startAtQuestionIndex);
    }

    /// <summary>
    /// Only hides both roots. The instance, its widgets and its localization bindings stay alive
    /// for the next Show. Calling this before any Show does nothing.
    /// </summary>
    public static void Close()
    {
        if (instance == null)
        {
            return;
        }
        // The docked root is null when no ImpactEmptyPanelView existed at creation.
        if (instance.docked?.root != null)
        {
            instance.docked.root.SetActive(false);
        }
        if (instance.full?.root != null)
        {
            instance.full.root.SetActive(false);
        }
    }

    /// Ob eine der beiden Ansichten gerade sichtbar ist.
    public static bool IsOpen => instance != null && (instance.docked?.root != null && instance.docked.root.activeSelf || instance.full?.root != null && instance.full.root.activeSelf);

    /// <summary>
    /// Runs every frame but returns at once while both views are hidden, so TAB is ignored when the
    /// questionnaire is closed.
    /// </summary>
    private void Update()
    {
        if (!IsOpen)
        {
            return;
        }
        if (showingFull && full?.dialogRect != null)
        {
            // Re-fits the full dialog to the current screen every frame, so resolution changes are
            // picked up while the full view is open.
            RenrirenScreenFit.Fit(full.dialogRect, FullDialogSize);
        }
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            // With no docked view, SetShowingFull turns the requested false back into true, so TAB
            // leaves the full view visible.
            SetShowingFull(!showingFull);
        }
    }

    /// <summary>
    /// True only when BuildDocked found the impact panel during CreateInstance. The panel is never
    /// looked up again afterwards.
    /// </summary>
    private bool DockedAvailable => docked?.root != null;

    /// <summary>
    /// Activates exactly one view. For example, with value false and no docked view, showingFull
    /// becomes true, the docked branch is skipped and the full root is activated.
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
    /// Order matters here: editSingleQuestion must be set before RenderQuestion, because
    /// RefreshNextButtonLabel reads it to choose the label.
    /// </summary>
    private void StartFlow(System.Guid targetFlowId, int? startAtQuestionIndex = null)
    {
        flowId = targetFlowId;
        // Reloaded on every start, so the question count and texts reflect the data at the moment
        // the flow is opened.
        questionData = ImpactQuestionData.Load();
        editSingleQuestion = startAtQuestionIndex.HasValue;
        // An explicit index wins even if that question is already answered. Otherwise, with
        // questions 0 and 1 answered and 2 unanswered, the result is 2.
        int targetIndex = startAtQuestionIndex ?? FindFirstUnansweredIndex();
        // -1 means every question is answered, or there are no questions. The questionnaire then
        // goes straight to the review instead of rendering anything.
        if (targetIndex < 0)
        {
            Close();
            ImpactFlowReviewPrompt.Show(flowId);
            return;
        }
        // Every start opens the full view, whatever view was active before.
        SetShowingFull(true);
        RenderQuestion(targetIndex);
    }

    /// <summary>
    /// Scans linearly from the first question. Returns the first index that
    /// ImpactQuestionData.IsAnswered rejects, or -1 when there is none.
    /// </summary>
    private int FindFirstUnansweredIndex()
    {
        for (int index = 0; index < questionData.Count; index++)
        {
            if (!ImpactQuestionData.IsAnswered(questionData[index], flowId, index))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Writes the same question into both views, so switching with TAB never shows stale content.
    /// </summary>
    private void RenderQuestion(int index)
    {
        currentQuestionIndex = index;
        ImpactQuestion question = questionData[index];

        RefreshProgressText();
        if (docked.questionText != null)
        {
            docked.questionText.text = question.Body;
        }
        full.questionText.text = question.Body;

        // The rating buttons are rebuilt before the stored rating is restored, so that
        // RefreshRatingButtonColors colours the new buttons.
        BuildRatingButtons(question.Options);

        // Ratings are stored as strings. A missing manager, an empty string or non-numeric text
        // all parse to -1, which means no selection.
        string savedRating = RENRIRENManager.Instance?.GetImpactRating(flowId, index) ?? string.Empty;
        selectedRatingIndex = int.TryParse(savedRating, out int parsed) ? parsed : -1;
        RefreshRatingButtonColors();

        string savedText = RENRIRENManager.Instance?.GetImpactText(flowId, index) ?? string.Empty;
        if (docked.answerInput != null)
        {
            docked.answerInput.text = savedText;
        }
        full.answerInput.text = savedText;

        // Must run after both the rating and the text are restored, because CanAdvance depends on
        // both of them.
        UpdateNextButtonState();
        RefreshNextButtonLabel();

        if (dockedContentRoot != null)
        {
            // Rebuilds the docked layout right away, so the scroll content height matches the new
            // question text and rating row without waiting a frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(dockedContentRoot);
        }
    }

    // Fortschrittstext, z. B. „Frage 4 von 14“.
    private void RefreshProgressText()
    {
        // Localization handlers can run before any flow has started. questionData is still null
        // then, so this guard also avoids touching full while Build is still assigning it.
        if (docked == null || questionData == null)
        {
            return;
        }
        // The index is zero-based, so it is displayed one higher: index 0 of 14 questions shows 1
        // and 14 between the localized words.
        string text = $"{progressPrefix} {currentQuestionIndex + 1} {progressSeparator} {questionData.Count}";
        if (docked.progressText != null)
        {
            docked.progressText.text = text;
        }
        full.progressText.text = text;
    }

    /// <summary>
    /// Shared by the confirm buttons of both views. The guard repeats the check that already
    /// disables the buttons.
    /// </summary>
    private void OnNext()
    {
        if (!CanAdvance())
        {
            return;
        }
        // A rating is stored only for questions that require one. On a question without rating,
        // any selected index is saved as an empty string.
        bool rated = questionData[currentQuestionIndex].RequiresRating && selectedRatingIndex >= 0;
        // The text comes from the active view. Because the two inputs are mirrored, it matches the
        // hidden view.
        RENRIRENManager.Instance?.SetImpactAnswer(flowId, currentQuestionIndex, rated ? selectedRatingIndex.ToString() : string.Empty, ActiveAnswerText);

        if (editSingleQuestion)
        {
            Close();
            // Re-showing the review only when it is already open refreshes it with the edited
            // answer. If it was closed, it stays closed.
            if (ImpactFlowReviewPrompt.IsOpen)
            {
                ImpactFlowReviewPrompt.Show(flowId);
            }
            return;
        }

        int next = currentQuestionIndex + 1;
        // After the last question, for example next = 14 with 14 questions, the questionnaire
        // closes and the review opens.
        if (next >= questionData.Count)
        {
            Close();
            ImpactFlowReviewPrompt.Show(flowId);
            return;
        }
        RenderQuestion(next);
    }

    /// <summary>
    /// Reads from the docked view only when showingFull is false, which SetShowingFull allows only
    /// when the docked view exists.
    /// </summary>
    private string ActiveAnswerText => (showingFull ? full : docked).answerInput.text;

    /// <summary>
    /// Text-only questions need non-whitespace text, so an answer of only spaces does not count.
    /// Rated questions need only a rating, and their text stays optional.
    /// </summary>
    private bool CanAdvance()
    {
        if (!questionData[currentQuestionIndex].RequiresRating)
        {
            return !string.IsNullOrWhiteSpace(ActiveAnswerText);
        }
        return selectedRatingIndex >= 0;
    }

    /// <summary>
    /// Applies the same enabled state and colour to the confirm buttons of both views. Colour alone
    /// signals the disabled state, because the button images are recoloured directly.
    /// </summary>
    private void UpdateNextButtonState()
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
                v.nextButtonImage.color = interactable ? NextColor : NextDisabledColor;
            }
        }
    }

    /// <summary>
    /// Yields each widget set that exists. Because the docked set exists even without a panel,
    /// callers still check its individual members.
    /// </summary>
    private IEnumerable<Widgets> Views
    {
        get
        {
            if (docked != null)
            {
                yield return docked;
            }
            if (full != null)
            {
                yield return full;
            }
        }
    }

    /// <summary>
    /// The wrap flag selects docked sizing, spacing and font size, and the layout height update.
    /// The full view keeps fixed button sizes.
    /// </summary>
    private void BuildRatingButtons(string[] options)
    {
        BuildRatingButtonsFor(docked, options, wrap: true);
        BuildRatingButtonsFor(full, options, wrap: false);
    }

    private void BuildRatingButtonsFor(Widgets v, string[] options, bool wrap)
    {
        // Skips the docked view when it was built without a panel.
        if (v.ratingRow == null)
        {
            return;
        }
        foreach (Button old in v.ratingButtons)
        {
            if (old != null)
            {
                // Destroy takes effect at the end of the frame, but the list is cleared at once,
                // so later colour refreshes see only the new buttons.
                Destroy(old.gameObject);
            }
        }
        v.ratingButtons.Clear();

        // A question without options gets no buttons. Where the docked layout element exists, the
        // row collapses to zero height so it takes no space in the scroll content.
        if (options == null || options.Length == 0)
        {
            if (v.ratingRowLayout != null)
            {
                v.ratingRowLayout.preferredHeight = v.ratingRowLayout.minHeight = 0f;
            }
            return;
        }

        float spacing = wrap ? DockedRatingButtonSpacing : FullRatingButtonSpacing;
        // Im Docking-Panel die Knöpfe auf die Inhaltsbreite einpassen, mit einer Mindestbreite.
        Vector2 buttonSize;
        if (wrap)
        {
            // Shares the assumed width among the buttons after subtracting the gaps. For 4 options
            // this gives (330 − 3·8)/4 = 76.5. For 7 options it gives about 40.3, which is raised
            // to 50, so the row becomes 7·50 + 6·8 = 398 wide.
            float fitWidth = (DockedContentWidth - (options.Length - 1) * spacing) / options.Length;
            buttonSize = new Vector2(Mathf.Max(DockedRatingButtonMinWidth, fitWidth), DockedRatingButtonSize.y);
        }
        else
        {
            buttonSize = FullRatingButtonSize;
        }
        // The x position of the first button's centre, chosen so the whole row is centred on the
        // row rect. In the full view with 3 options the total width is 3·130 + 2·12 = 414, so
        // startX = −207 + 65 = −142, and the buttons sit at −142, 0 and 142.
        float startX = -(options.Length * buttonSize.x + (options.Length - 1) * spacing) * 0.5f + buttonSize.x * 0.5f;

        for (int o = 0; o < options.Length; o++)
        {
            // The for-loop variable is shared across all iterations, so the closure needs its own
            // copy. Without it, every button would select options.Length.
            int optionIndex = o;
            float localX = startX + o * (buttonSize.x + spacing);
            RectTransform r = CreateRect($"Rating{o}", v.ratingRow, new Vector2(localX, 0f), buttonSize);
            Image image = r.gameObject.AddComponent<Image>();
            image.sprite = UISprites.RoundedRect;
            image.type = Image.Type.Sliced;
            Button button = r.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => SelectRating(optionIndex));
            TextMeshProUGUI label = CreateText("Label", r, Vector2.zero, Vector2.zero, wrap ? 15f : 22f, InkColor);
            StretchToParent(label.transform as RectTransform);
            label.alignment = TextAlignmentOptions.Center;
            label.text = options[o];
            v.ratingButtons.Add(button);
        }

        // Only the docked row sits in a layout group, so only it needs a layout height. The full
        // row keeps its fixed rect.
        if (wrap && v.ratingRowLayout != null)
        {
            v.ratingRowLayout.preferredHeight = v.ratingRowLayout.minHeight = buttonSize.y;
        }
    }

    /// <summary>
    /// One selection serves both views. Recolouring and re-evaluating the confirm buttons keeps the
    /// docked and full views in step.
    /// </summary>
    private void SelectRating(int optionIndex)
    {
        selectedRatingIndex = optionIndex;
        RefreshRatingButtonColors();
        UpdateNextButtonState();
    }

    private void RefreshRatingButtonColors()
    {
        foreach (Widgets v in Views)
        {
            for (int i = 0; i < v.ratingButtons.Count; i++)
            {
                Image image = v.ratingButtons[i].targetGraphic as Image;
                if (image != null)
                {
                    // With selectedRatingIndex −1, or an index beyond the button count, no button
                    // is highlighted.
                    image.color = i == selectedRatingIndex ? RatingSelectedColor : RatingColor;
                }
            }
        }
    }

    /// <summary>
    /// Only the full view lives on this canvas. The docked view is parented to the impact panel,
    /// but it is driven by this same component.
    /// </summary>
    private static ImpactFlowPrompt CreateInstance()
    {
        GameObject canvasObject = new GameObject("ImpactFlowPromptCanvas", typeof(RectTransform));
        Canvas canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 100 draws this overlay canvas above overlay canvases that have a lower
        // order.
        canvas.sortingOrder = 100;

        CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // 0.5 scales the UI by a blend of width and height relative to 1920×1080.
        scaler.matchWidthOrHeight = 0.5f;
        canvasObject.AddComponent<GraphicRaycaster>();

        ImpactFlowPrompt prompt = canvasObject.AddComponent<ImpactFlowPrompt>();
        prompt.Build(canvasObject.transform);
        return prompt;
    }

    private void Build(Transform canvasTransform)
    {
        // Docked is built first because handlers bound during BuildFull refresh through Views and
        // check docked.
        docked = BuildDocked();
        full = BuildFull(canvasTransform);
        if (docked.answerInput != null && full.answerInput != null)
        {
            // Wired in both directions so typing in either view updates the other view and
            // re-evaluates the confirm state.
            WireAnswerSync(docked, full);
            WireAnswerSync(full, docked);
        }

        // Beide Ansichten zunächst verborgen
        if (docked.root != null)
        {
            docked.root.SetActive(false);
        }
        // Both views start hidden. The first Show makes the full view visible through
        // SetShowingFull.
        full.root.SetActive(false);
    }

    private void WireAnswerSync(Widgets from, Widgets to)
    {
        from.answerInput.onValueChanged.AddListener(text =>
        {
            // The inequality check stops the mirrored update from echoing back into the view that
            // raised it.
            if (to.answerInput.text != text)
            {
                to.answerInput.text = text;
            }
            UpdateNextButtonState();
        });
    }

    // ---- Am Sachstandsblatt andockender Bogen --------------------------------------

    private Widgets BuildDocked()
    {
        // Without the panel, the returned set has all members null, and the rest of the code
        // treats the docked view as unavailable.
        Widgets v = new Widgets();
        // Checked only while the instance is created. A panel that appears later is not picked up
        // for the lifetime of this instance.
        if (ImpactEmptyPanelView.Instance == null)
        {
            Debug.LogWarning("[Map] ImpactEmptyPanelView nicht gefunden – der Fragebogen kann nicht angedockt werden, nur die vollflächige Ansicht (TAB) bleibt nutzbar.");
            return v;
        }

        RectTransform impactPanel = ImpactEmptyPanelView.Instance.transform as RectTransform;

        GameObject root = new GameObject("ImpactFlowPromptDocked", typeof(RectTransform));
        v.root = root;
        RectTransform rt = root.transform as RectTransform;
        // Parented with worldPositionStays false and then stretched, so the docked sheet covers
        // the whole impact panel.
        rt.SetParent(impactPanel, false);
        StretchToParent(rt);

        // Nahezu opaker Hintergrund über dem Sachstandsblatt.
        Image rootImage = root.AddComponent<Image>();
        rootImage.sprite = UISprites.RoundedRect;
        rootImage.type = Image.Type.Sliced;
        rootImage.color = DialogColor;
        BuildDockedHeader(v, rt);
        BuildDockedFooter(v, rt);
        BuildDockedScrollView(v, rt);

        return v;
    }

    /// Oben im weißen Bogen: Fortschrittsanzeige und das Schließ-Kreuz.
    private void BuildDockedHeader(Widgets v, RectTransform parent)
    {
        // The header is 28 tall, starts 14 below the top edge and is inset 14 on each side.
        RectTransform header = CreateStretchTop(parent, "Header", DockedHeaderHeight, DockedPanelPadding);

        // Das Kreuz hängt am rechten Rand der Kopfzeile.
        RectTransform closeButton = new GameObject("CloseButton", typeof(RectTransform)).GetComponent<RectTransform>();
        closeButton.SetParent(header, false);
        // Right-centre anchor and pivot keep the button flush with the header's right edge,
        // whatever the header width.
        closeButton.anchorMin = closeButton.anchorMax = new Vector2(1f, 0.5f);
        closeButton.pivot = new Vector2(1f, 0.5f);
        closeButton.anchoredPosition = Vector2.zero;
        closeButton.sizeDelta = DockedCloseButtonSize;
        Image image = closeButton.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = CloseColor;
        Button button = closeButton.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(Close);
        TextMeshProUGUI label = CreateText("Label", closeButton, Vector2.zero, Vector2.zero, 15f, Color.black);
        StretchToParent(label.transform as RectTransform);
        label.alignment = TextAlignmentOptions.Center;
        // The label text is filled in by the localization handler, not here.
        BindLocalized(label, "close");

        RectTransform progress = new GameObject("Progress", typeof(RectTransform)).GetComponent<RectTransform>();
        progress.SetParent(header, false);
        progress.anchorMin = Vector2.zero;
        progress.anchorMax = Vector2.one;
        // rechts um die Kreuzbreite kürzen, damit der Text nicht unter das Kreuz läuft
        progress.offsetMin = Vector2.zero;
        // Reserves 64 + 8 = 72 units on the right, so an ellipsised progress text stops before the
        // close button.
        progress.offsetMax = new Vector2(-(DockedCloseButtonSize.x + 8f), 0f);
        v.progressText = progress.gameObject.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(v.progressText);
        v.progressText.fontSize = 15f;
        v.progressText.color = InkColor;
        v.progressText.fontStyle = FontStyles.Bold;
        v.progressText.alignment = TextAlignmentOptions.MidlineLeft;
        v.progressText.textWrappingMode = TextWrappingModes.NoWrap;
        v.progressText.overflowMode = TextOverflowModes.Ellipsis;
        // Der Text selbst nimmt keine Klicks an.
        v.progressText.raycastTarget = false;
    }

    /// Unten im weißen Bogen: der Weiter/Speichern-Knopf über die volle Breite.
    private void BuildDockedFooter(Widgets v, RectTransform parent)
    {
        // The whole footer strip is the button: 46 tall, 14 above the bottom edge and inset 14 on
        // each side.
        RectTransform footer = CreateStretchBottom(parent, "Footer", DockedFooterHeight, DockedPanelPadding);
        Image footerImage = footer.gameObject.AddComponent<Image>();
        footerImage.sprite = UISprites.RoundedRect;
        footerImage.type = Image.Type.Sliced;
        // Bestätigen nimmt die volle Breite des Bogens ein.
        footerImage.color = NextColor;
        v.nextButton = footer.gameObject.AddComponent<Button>();
        v.nextButton.targetGraphic = footerImage;
        // Both confirm buttons call OnNext, so the same rules apply in either view.
        v.nextButton.onClick.AddListener(OnNext);
        v.nextButtonImage = footerImage;
        v.nextButtonLabel = CreateText("Label", footer, Vector2.zero, Vector2.zero, 20f, Color.white);
        StretchToParent(v.nextButtonLabel.transform as RectTransform);
        v.nextButtonLabel.alignment = TextAlignmentOptions.Center;
    }

    /// Frage, Bewertungsreihe und das Antwortfeld als eine zusammenhängende, scrollbare
    /// Sektion zwischen Kopf- und Fußzeile.
    private void BuildDockedScrollView(Widgets v, RectTransform parent)
    {
        // Freier Bereich zwischen Kopfzeile und Fußzeile.
        RectTransform viewport = CreateStretchMiddle(parent, "Viewport", 52f, 70f);
        // Clips scrolled content to the space between the header and the footer.
        viewport.gameObject.AddComponent<RectMask2D>();
        Image viewportImage = viewport.gameObject.AddComponent<Image>();
        // Unsichtbares Bild, damit der Viewport Scroll-Eingaben empfängt.
        viewportImage.color = new Color(0f, 0f, 0f, 0f);
        viewportImage.raycastTarget = true;

        dockedContentRoot = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        dockedContentRoot.SetParent(viewport, false);
        // Top-stretched with a top pivot, so the content grows downward. Its height comes from the
        // ContentSizeFitter, which is what gives the ScrollRect a range to scroll.
        dockedContentRoot.anchorMin = new Vector2(0f, 1f);
        dockedContentRoot.anchorMax = new Vector2(1f, 1f);
        dockedContentRoot.pivot = new Vector2(0.5f, 1f);
        dockedContentRoot.anchoredPosition = Vector2.zero;
        dockedContentRoot.sizeDelta = Vector2.zero;

        // Layout: Fragetext, Bewertungsreihe und Antwortzeile von oben links untereinander.
        VerticalLayoutGroup group = dockedContentRoot.gameObject.AddComponent<VerticalLayoutGroup>();
        group.padding = new RectOffset(0, 0, 0, 0);
        group.spacing = DockedSectionSpacing;
        group.childAlignment = TextAnchor.UpperLeft;
        group.childControlWidth = true;
        // Height control without forced expansion gives each child its preferred height. For the
        // question this is the TMP text height, and for the rating row and answer field it is
        // their LayoutElement values.
        group.childControlHeight = true;
        group.childForceExpandWidth = true;
        group.childForceExpandHeight = false;

        ContentSizeFitter fitter = dockedContentRoot.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        v.questionText = CreateText("Question", dockedContentRoot, Vector2.zero, Vector2.zero, 20f, Color.black);
        v.questionText.alignment = TextAlignmentOptions.TopLeft;
        v.questionText.textWrappingMode = TextWrappingModes.Normal;

        v.ratingRow = new GameObject("RatingRow", typeof(RectTransform)).GetComponent<RectTransform>();
        v.ratingRow.SetParent(dockedContentRoot, false);
        // Its height is set by BuildRatingButtonsFor on each render. It becomes 0 when a question
        // has no options.
        v.ratingRowLayout = v.ratingRow.gameObject.AddComponent<LayoutElement>();

        BuildDockedAnswerField(v, dockedContentRoot);

        ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.content = dockedContentRoot;
        scroll.viewport = viewport;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped stops the content from scrolling past its ends.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 24f;
    }

    /// <summary>
    /// The input field takes a fixed 110 height from its LayoutElement, and its text area is inset
    /// 10 horizontally and 6 vertically.
    /// </summary>
    private void BuildDockedAnswerField(Widgets v, RectTransform parent)
    {
        RectTransform inputRoot = new GameObject("AnswerInputField", typeof(RectTransform)).GetComponent<RectTransform>();
        inputRoot.SetParent(parent, false);
        LayoutElement answerLayout = inputRoot.gameObject.AddComponent<LayoutElement>();
        answerLayout.preferredHeight = answerLayout.minHeight = DockedAnswerFieldHeight;
        Image inputImage = inputRoot.gameObject.AddComponent<Image>();
        inputImage.sprite = UISprites.RoundedRect;
        inputImage.type = Image.Type.Sliced;
        inputImage.color = InputBackground;

        RectTransform textArea = new GameObject("Text Area", typeof(RectTransform)).GetComponent<RectTransform>();
        textArea.SetParent(inputRoot, false);
        textArea.anchorMin = Vector2.zero;
        textArea.anchorMax = Vector2.one;
        textArea.offsetMin = new Vector2(10f, 6f);
        textArea.offsetMax = new Vector2(-10f, -6f);
        textArea.gameObject.AddComponent<RectMask2D>();

        TextMeshProUGUI placeholder = CreateText("Placeholder", textArea, Vector2.zero, Vector2.zero, 18f, PlaceholderColor);
        StretchToParent(placeholder.transform as RectTransform);
        placeholder.alignment = TextAlignmentOptions.TopLeft;
        placeholder.textWrappingMode = TextWrappingModes.Normal;
        placeholder.fontStyle = FontStyles.Italic;
        BindLocalized(placeholder, "impact_answer_placeholder");

        TextMeshProUGUI text = CreateText("Text", textArea, Vector2.zero, Vector2.zero, 18f, Color.black);
        StretchToParent(text.transform as RectTransform);
        text.alignment = TextAlignmentOptions.TopLeft;
        text.textWrappingMode = TextWrappingModes.Normal;

        v.answerInput = inputRoot.gameObject.AddComponent<TMP_InputField>();
        v.answerInput.targetGraphic = inputImage;
        v.answerInput.textViewport = textArea;
        v.answerInput.textComponent = text;
        v.answerInput.placeholder = placeholder;
        // MultiLineNewline makes Enter insert a line break instead of submitting the field.
        v.answerInput.lineType = TMP_InputField.LineType.MultiLineNewline;
    }

    // ---- Vollflächige Ansicht (TAB) ---------------------------------------------

    private Widgets BuildFull(Transform canvasTransform)
    {
        Widgets v = new Widgets();
        // Spans the whole canvas. Its semi-transparent image is a raycast target by default, so
        // pointer input over the screen lands on it.
        v.root = new GameObject("Panel", typeof(RectTransform));
        RectTransform panelRoot = v.root.transform as RectTransform;
        panelRoot.SetParent(canvasTransform, false);
        panelRoot.anchorMin = Vector2.zero;
        panelRoot.anchorMax = Vector2.one;
        panelRoot.sizeDelta = Vector2.zero;

        Image overlay = v.root.AddComponent<Image>();
        overlay.color = OverlayColor;

        // Feste Dialoggröße; wird im Update an den Bildschirm eingepasst
        RectTransform dialog = CreateRect("Dialog", panelRoot, Vector2.zero, FullDialogSize);
        v.dialogRect = dialog;
        Image dialogImage = dialog.gameObject.AddComponent<Image>();
        dialogImage.sprite = UISprites.RoundedRect;
        dialogImage.type = Image.Type.Sliced;
        dialogImage.color = DialogColor;

        v.progressText = CreateText("Progress", dialog, new Vector2(0f, 292f), new Vector2(700f, 36f), 20f, InkColor);
        v.progressText.alignment = TextAlignmentOptions.Center;
        v.progressText.fontStyle = FontStyles.Bold;
        // Bound only here, once per instance. The handlers update fields that are shared by both
        // views.
        BindProgressWords();

        v.questionText = CreateText("Question", dialog, new Vector2(0f, 174f), new Vector2(780f, 180f), 27f, Color.black);
        v.questionText.alignment = TextAlignmentOptions.Center;
        v.questionText.textWrappingMode = TextWrappingModes.Normal;

        // The full-view buttons keep 130 width whatever the count, so n options span 130n + 12(n −
        // 1). For 6 options that is 840, against this 780-wide row.
        v.ratingRow = CreateRect("RatingRow", dialog, new Vector2(0f, 40f), new Vector2(780f, 56f));

        BuildFullAnswerField(v, dialog);

        // The close button and the confirm button mirror each other at x ±200, both at y −184 and
        // 220×64 in size.
        Button closeButton = BuildFullButton(dialog, "CloseButton", new Vector2(-200f, -184f), CloseColor, Color.black, "close");
        closeButton.onClick.AddListener(Close);

        BuildFullNextButton(v, dialog);
        return v;
    }

    /// Weiter/Speichern unten in der vollflächigen Ansicht.
    private void BuildFullNextButton(Widgets v, RectTransform dialog)
    {
        RectTransform nextRect = CreateRect("NextButton", dialog, new Vector2(200f, -184f), FullButtonSize);
        Image nextImage = nextRect.gameObject.AddComponent<Image>();
        nextImage.sprite = UISprites.RoundedRect;
        nextImage.type = Image.Type.Sliced;
        nextImage.color = NextColor;
        v.nextButton = nextRect.gameObject.AddComponent<Button>();
        v.nextButton.targetGraphic = nextImage;
        v.nextButton.onClick.AddListener(OnNext);
        v.nextButtonImage = nextImage;
        v.nextButtonLabel = CreateText("Label", nextRect, Vector2.zero, Vector2.zero, 26f, Color.white);
        StretchToParent(v.nextButtonLabel.transform as RectTransform);
        v.nextButtonLabel.alignment = TextAlignmentOptions.Center;
        // Registered only once, here. The docked confirm label relies on these same handlers,
        // through RefreshNextButtonLabel.
        BindNextLabels();
        RefreshNextButtonLabel();
    }

    private void BuildFullAnswerField(Widgets v, RectTransform dialog)
    {
        RectTransform inputRoot = CreateRect("AnswerInputField", dialog, new Vector2(0f, -67f), new Vector2(700f, 130f));
        Image inputImage = inputRoot.gameObject.AddComponent<Image>();
        inputImage.sprite = UISprites.RoundedRect;
        inputImage.type = Image.Type.Sliced;
        inputImage.color = InputBackground;

        RectTransform textArea = CreateRect("Text Area", inputRoot, new Vector2(0f, -0.5f), Vector2.zero);
        textArea.anchorMin = Vector2.zero;
        textArea.anchorMax = Vector2.one;
        // With stretch anchors, a negative sizeDelta insets the text area by 12 horizontally and 8
        // vertically on each side.
        textArea.sizeDelta = new Vector2(-24f, -16f);
        textArea.gameObject.AddComponent<RectMask2D>();

        TextMeshProUGUI placeholder = CreateText("Placeholder", textArea, Vector2.zero, Vector2.zero, 24f, PlaceholderColor);
        StretchToParent(placeholder.transform as RectTransform);
        placeholder.alignment = TextAlignmentOptions.TopLeft;
        placeholder.textWrappingMode = TextWrappingModes.Normal;
        placeholder.fontStyle = FontStyles.Italic;
        BindLocalized(placeholder, "impact_answer_placeholder");

        TextMeshProUGUI text = CreateText("Text", textArea, Vector2.zero, Vector2.zero, 24f, Color.black);
        StretchToParent(text.transform as RectTransform);
        text.alignment = TextAlignmentOptions.TopLeft;
        text.textWrappingMode = TextWrappingModes.Normal;

        v.answerInput = inputRoot.gameObject.AddComponent<TMP_InputField>();
        v.answerInput.targetGraphic = inputImage;
        v.answerInput.textViewport = textArea;
        v.answerInput.textComponent = text;
        v.answerInput.placeholder = placeholder;
        v.answerInput.lineType = TMP_InputField.LineType.MultiLineNewline;
    }

    /// <summary>
    /// Builds a fixed-size button at a position relative to the dialog centre, with a localized
    /// label. The caller adds the click behaviour.
    /// </summary>
    private Button BuildFullButton(RectTransform dialog, string name, Vector2 position, Color color, Color labelColor, string labelKey)
    {
        RectTransform rt = CreateRect(name, dialog, position, FullButtonSize);
        Image image = rt.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = color;
        Button button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        TextMeshProUGUI label = CreateText("Label", rt, Vector2.zero, Vector2.zero, 26f, labelColor);
        StretchToParent(label.transform as RectTransform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, labelKey);
        return button;
    }

    /// <summary>
    /// Centre anchors and pivot mean anchoredPosition is an offset from the parent's centre, and
    /// size is absolute.
    /// </summary>
    private static RectTransform CreateRect(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform));
        RectTransform rt = gameObject.transform as RectTransform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = size;
        return rt;
    }

    /// Füllt die ganze Breite des Bogens oben (für Kopfzeile) bzw. unten (für Fußzeile) aus.
    private static RectTransform CreateStretchTop(RectTransform parent, string name, float height, float topOffset)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform));
        RectTransform rt = gameObject.transform as RectTransform;
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -topOffset);
        rt.sizeDelta = new Vector2(-(2 * DockedPanelPadding), height);
        return rt;
    }

    /// <summary>
    /// Mirror of CreateStretchTop: the strip is anchored to the bottom edge and raised by
    /// bottomOffset.
    /// </summary>
    private static RectTransform CreateStretchBottom(RectTransform parent, string name, float height, float bottomOffset)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform));
        RectTransform rt = gameObject.transform as RectTransform;
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(0f, 0f);
        rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.anchoredPosition = new Vector2(0f, bottomOffset);
        rt.sizeDelta = new Vector2(-(2 * DockedPanelPadding), height);
        return rt;
    }

    /// Füllt den Bogen zwischen einer Kopfzeile oben und einer Fußzeile unten aus, seitlich mit Innenabstand.
    private static RectTransform CreateStretchMiddle(RectTransform parent, string name, float topInset, float bottomInset)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform));
        RectTransform rt = gameObject.transform as RectTransform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(DockedPanelPadding, bottomInset);
        rt.offsetMax = new Vector2(-DockedPanelPadding, -topInset);
        return rt;
    }

    /// <summary>
    /// Text is created without wrapping and ignores raycasts, so labels never take clicks from the
    /// buttons under them. Callers switch wrapping on where they need it.
    /// </summary>
    private TextMeshProUGUI CreateText(string name, Transform parent, Vector2 anchoredPosition, Vector2 size, float fontSize, Color color)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform));
        RectTransform rt = gameObject.transform as RectTransform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = size;

        TextMeshProUGUI text = gameObject.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // Callers that want clickable text must switch this back on.
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Zero sizeDelta with full-stretch anchors makes the rect exactly fill its parent.
    /// </summary>
    private static void StretchToParent(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
    }

    // ---- Lokalisierung ---------------------------------------------------------

    private void BindLocalized(TMP_Text target, string key)
    {
        LocalizedString lstring = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            // Unity's null check also covers a destroyed text component, so a late language change
            // does not write to it.
            if (target != null)
            {
                target.text = value;
            }
        };
        lstring.StringChanged += handler;
        bindings.Add((lstring, handler));
    }

    /// Präfix und Trenner des Fortschrittstexts; beide folgen dem Sprachwechsel.
    private void BindProgressWords()
    {
        // Each handler stores its word and then rebuilds the full progress string, so a language
        // change updates the text that is already shown.
        LocalizedString prefix = new LocalizedString("UI", "impact_progress_prefix");
        LocalizedString.ChangeHandler prefixHandler = value =>
        {
            progressPrefix = value;
            RefreshProgressText();
        };
        prefix.StringChanged += prefixHandler;
        bindings.Add((prefix, prefixHandler));

        LocalizedString separator = new LocalizedString("UI", "impact_progress_separator");
        LocalizedString.ChangeHandler separatorHandler = value =>
        {
            progressSeparator = value;
            RefreshProgressText();
        };
        separator.StringChanged += separatorHandler;
        bindings.Add((separator, separatorHandler));
    }

    /// „Weiter“/„Speichern“ für den Bestätigungsknopf; wird eine einzelne Frage bearbeitet, zeigt er „Speichern“.
    private void BindNextLabels()
    {
        LocalizedString next = new LocalizedString("UI", "impact_next");
        LocalizedString.ChangeHandler nextHandler = value =>
        {
            nextLabelText = value;
            RefreshNextButtonLabel();
        };
        next.StringChanged += nextHandler;
        bindings.Add((next, nextHandler));

        LocalizedString save = new LocalizedString("UI", "impact_save");
        LocalizedString.ChangeHandler saveHandler = value =>
        {
            saveLabelText = value;
            RefreshNextButtonLabel();
        };
        save.StringChanged += saveHandler;
        bindings.Add((save, saveHandler));
    }

    private void RefreshNextButtonLabel()
    {
        // Reads the mode of the current flow. For example, Show(id, 2) sets editSingleQuestion,
        // and both views show the save label.
        string text = editSingleQuestion ? saveLabelText : nextLabelText;
        foreach (Widgets v in Views)
        {
            if (v.nextButtonLabel != null)
            {
                v.nextButtonLabel.text = text;
            }
        }
    }

    /// <summary>
    /// Clearing the static field makes the next Show build a new canvas. Removing the handlers
    /// keeps them from referring to this destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
        foreach ((LocalizedString source, LocalizedString.ChangeHandler handler) in bindings)
        {
            source.StringChanged -= handler;
        }
        bindings.Clear();
    }

    /// Alle Widgets einer angedockten oder vollflächigen Ansicht.
    private class Widgets
    {
        public GameObject root;
        public RectTransform dialogRect;
        public TextMeshProUGUI progressText;
        public TextMeshProUGUI questionText;
        public RectTransform ratingRow;
        public LayoutElement ratingRowLayout;
        public TMP_InputField answerInput;
        public Button nextButton;
        public Image nextButtonImage;
        public TextMeshProUGUI nextButtonLabel;
        public readonly List<Button> ratingButtons = new List<Button>();
    }
}

/*
 * Shows the stored answer to the reflection question as a small panel in the top-right corner of
 * its parent, and opens the edit prompt on a left double click. Create builds the panel, its
 * layout and its texts in code and sets the initial visibility. After that, map loads, analysis
 * changes and mode switches arrive through static events subscribed while the view is enabled.
 * Each frame LateUpdate places the panel just below the checklist, and the panel height follows
 * the text through the layout group and the size fitter.
 */
using System.Collections.Generic;
using UnityEngine.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Anzeige für die aktuelle Reflexionsantwort eingebettet im RENRIREN-Canvas
/// rechts unter der Reflection-Checkliste.
/// Die vertikale Position wird aus der Checklisten-Position abgeleitet,
/// sofern sie bekannt ist; sonst wird ein fester Default verwendet.
/// </summary>
public class RENRIRENReflectionAnswerView : MonoBehaviour, IPointerClickHandler
{
    private const float Padding = 14;
    private const float GapBelowChecklist = 10;
    private const float TitleFontSize = 15;
    private const float TextFontSize = 14;

    private static readonly Color PanelColor = new Color(0.91f, 0.92f, 0.94f, 0.96f);
    private static readonly Color InkColor = new Color(0.13f, 0.15f, 0.19f);
    private static readonly Color HintColor = new Color(0.13f, 0.15f, 0.19f, 0.55f);

    private RectTransform rectTransform;
    private CanvasGroup canvasGroup;
    private TextMeshProUGUI answerText;

    /// <summary>
    /// Last answer read from the manager; an empty value switches the answer text to the hint.
    /// </summary>
    private string currentAnswer = string.Empty;
    private string emptyHint = string.Empty;

    private readonly List<(LocalizedString localized, LocalizedString.ChangeHandler handler)> bindings =
        new List<(LocalizedString, LocalizedString.ChangeHandler)>();

    public static RENRIRENReflectionAnswerView Create(RectTransform parent)
    {
        GameObject root = new GameObject(nameof(RENRIRENReflectionAnswerView), typeof(RectTransform));
        RectTransform rect = (RectTransform)root.transform;
        rect.SetParent(parent, false);
        // Anchor and pivot sit at the top-right corner, so anchoredPosition moves the panel's
        // top-right corner relative to the parent's; the height starts at 0 and comes from the
        // size fitter.
        rect.anchorMin = rect.anchorMax = new Vector2(1, 1);
        rect.pivot = new Vector2(1, 1);
        rect.sizeDelta = new Vector2(260, 0);

        Image bg = root.AddComponent<Image>();
        bg.sprite = UISprites.RoundedRect;
        bg.type = Image.Type.Sliced;
        bg.color = PanelColor;

        VerticalLayoutGroup layout = root.AddComponent<VerticalLayoutGroup>();
        // 14 units of padding on each side leave 232 of the 260 width for the title and answer
        // text, which wrap inside it.
        layout.padding = new RectOffset((int)Padding, (int)Padding, (int)Padding, (int)Padding);
        layout.spacing = 6;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        ContentSizeFitter fitter = root.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // Only the height follows the layout's preferred size, so a longer answer grows the panel
        // downward from its top edge.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        RENRIRENReflectionAnswerView result = root.AddComponent<RENRIRENReflectionAnswerView>();
        result.rectTransform = rect;
        // Visibility goes through this CanvasGroup, so the object stays active while hidden and
        // keeps both its event subscriptions and its LateUpdate positioning.
        result.canvasGroup = root.AddComponent<CanvasGroup>();
        result.Build();
        // Wichtig: beim ersten Anzeigen den aktuellen Modus aus RENRIRENViewController uebernehmen,
        // sonst bleibt die Ansicht bis zum naechsten Umschalten unsichtbar.
        result.ApplyViewMode(RENRIRENViewController.Mode);
        result.Refresh();

        return result;
    }

    private void Build()
    {
        TextMeshProUGUI title = CreateText("Title", TitleFontSize, InkColor);
        title.fontStyle = FontStyles.Bold;
        BindLocalized(title, "reflexion");

        answerText = CreateText("Answer", TextFontSize, InkColor);

        LocalizedString hintLocalized = new LocalizedString("UI", "reflection_answer_empty_hint");
        // The hint is always stored, but it is written to the text only while no answer is shown,
        // so a locale change never replaces a real answer.
        LocalizedString.ChangeHandler hintHandler = value =>
        {
            emptyHint = value;
            if (string.IsNullOrEmpty(currentAnswer))
                ApplyAnswerText();
        };
        hintLocalized.StringChanged += hintHandler;
        bindings.Add((hintLocalized, hintHandler));
    }

    private TextMeshProUGUI CreateText(string name, float fontSize, Color color)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.raycastTarget = false;
        return text;
    }

    private void OnEnable()
    {
        // These static events outlive the view, so each subscription is removed again in
        // OnDisable.
        RENRIRENViewController.ModeChanged += ApplyViewMode;
        RENRIRENManager.MapLoaded += OnMapLoaded;
        RENRIRENManager.ExchangeAnalysisChanged += Refresh;
    }

    private void OnDisable()
    {
        RENRIRENViewController.ModeChanged -= ApplyViewMode;
        RENRIRENManager.MapLoaded -= OnMapLoaded;
        RENRIRENManager.ExchangeAnalysisChanged -= Refresh;
    }

    private void OnMapLoaded(FullHoloMapDto _)
    {
        Refresh();
    }

    private void ApplyViewMode(RENRIRENViewMode mode)
    {
        // Only the ExchangeAnalysis mode shows the panel; in any other mode it is fully
        // transparent and neither blocks nor receives clicks, so double clicks do nothing.
        bool visible = mode == RENRIRENViewMode.ExchangeAnalysis;
        canvasGroup.alpha = visible ? 1f : 0f;
        canvasGroup.blocksRaycasts = visible;
        canvasGroup.interactable = visible;
    }

    private void Refresh()
    {
        currentAnswer = RENRIRENManager.Instance?.GetQuestionAnswer(RENRIRENManager.ReflectionQuestionId) ?? string.Empty;
        ApplyAnswerText();
    }

    private void ApplyAnswerText()
    {
        bool hasAnswer = !string.IsNullOrEmpty(currentAnswer);
        answerText.text = hasAnswer ? currentAnswer : emptyHint;
        answerText.color = hasAnswer ? InkColor : HintColor;
        answerText.fontStyle = hasAnswer ? FontStyles.Normal : FontStyles.Italic;

        // A changed text changes the preferred height, so the layout is marked for rebuild to let
        // the size fitter resize the panel.
        if (rectTransform != null)
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
    }

    private void LateUpdate()
    {
        if (rectTransform == null)
            return;

        RectTransform checklist = RENRIRENTutorialFlowController.Instance != null
            ? RENRIRENTutorialFlowController.Instance.ChecklistRect
            : null;

        // Example: a checklist at y -40 with height 200 gives a bottom of -240, and the panel's
        // top-right corner goes to (-14, -250), 14 units in from the parent's right edge.
        float checklistBottomY = checklist != null
            ? checklist.anchoredPosition.y - checklist.rect.height
            : -267f; // Fallback, wenn keine Checkliste vorhanden ist

        rectTransform.anchoredPosition = new Vector2(-Padding, checklistBottomY - GapBelowChecklist);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only a left double click opens the prompt; clicks on the texts reach the background
        // Image because the texts are not raycast targets.
        if (eventData.button != PointerEventData.InputButton.Left)
            return;

        if (eventData.clickCount != 2)
            return;

        // The prompt starts with the shown answer; confirming stores the trimmed text as the
        // reflection answer, and cancelling changes nothing.
        RENRIRENReflectionAnswerPrompt.Show(currentAnswer, answer =>
        {
            RENRIRENManager.Instance?.SetQuestionAnswer(RENRIRENManager.ReflectionQuestionId, answer);
        });
    }

    private void BindLocalized(TMP_Text target, string key)
    {
        LocalizedString localized = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            if (target != null)
                target.text = value;
        };
        localized.StringChanged += handler;
        bindings.Add((localized, handler));
    }

    private void OnDestroy()
    {
        foreach (var (localized, handler) in bindings)
            localized.StringChanged -= handler;
        bindings.Clear();
    }
}

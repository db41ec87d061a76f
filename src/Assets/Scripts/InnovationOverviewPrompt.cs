/*
 * Builds and runs a full-screen overlay table of the local player's outgoing value flows, with one
 * row per flow and one column per question of the current question source showing that flow's
 * answer. Show creates the canvas once. After that, every Show, hide click, reset or source switch
 * calls Rebuild, which destroys the rows and question headers and recreates them from the current
 * map. The display-mode toggle instead reflows the existing rows through ApplyDisplayMode. While
 * the panel is visible, Update rereads every cell's text and each row's completion state every
 * frame, then recolours rows and swaps which element takes clicks. Column positions come from
 * GetColumnX over the shared ColumnWidths table, skipping hidden question columns, and the fixed
 * header strip is shifted by hand to follow the scroll content sideways.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Sits on its own canvas GameObject made by CreateInstance. A single instance is kept in the
/// static field and reused by every Show call, so hidden columns, hidden rows, the display mode and
/// the chosen source all persist between openings.
/// </summary>
public class InnovationOverviewPrompt : MonoBehaviour
{
    /// <summary>
    /// Set by Show on first use; OnDestroy clears it only while it still points to this object.
    /// </summary>
    private static InnovationOverviewPrompt instance;

    /// <summary>
    /// Full-screen child that holds the dim overlay and the dialog. Toggling its active state opens
    /// and closes the overview, while the canvas object and its Update stay active.
    /// </summary>
    private GameObject panel;
    /// <summary>
    /// Scroll content that gets one child per row, or the empty hint; Rebuild destroys all of its
    /// children.
    /// </summary>
    private RectTransform content;
    /// <summary>
    /// Header strip outside the scroll viewport. Its question cells are replaced on each rebuild,
    /// while the name, From and To headers made in BuildHeaderRow stay.
    /// </summary>
    private RectTransform headerContent;
    private ScrollRect scrollRect;
    /// <summary>
    /// Text of the display-mode button, rewritten by RefreshToggleLabel whenever the mode or a
    /// localized label changes.
    /// </summary>
    private TextMeshProUGUI toggleButtonLabel;
    // When true, each question cell also shows its answer text below the rating; toggled via the header button
    private bool showFreeText;
    private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.6f);
    private static readonly Color DialogColor = new Color(1f, 1f, 1f, 0.98f);
    private static readonly Color CloseColor = new Color(0.2f, 0.55f, 0.9f);
    /// <summary>
    /// Vertical centre of the header viewport in dialog space. With HeaderHeight 206 it spans 112
    /// to 318, which is below the buttons at 350 (328 to 372) and above the separator at 108.
    /// </summary>
    private const float HeaderY = 215f;
    private const float QuestionTextAreaHeight = 180f;
    /// <summary>
    /// Height of each primary question text line. BuildButton also uses it as the font size of its
    /// label.
    /// </summary>
    private const float ColumnToggleStripHeight = 26f;
    private static readonly Color InkColor = new Color(0.13f, 0.15f, 0.19f);
    /// <summary>
    /// Row backgrounds are green once the active source reports the flow complete and red
    /// otherwise.
    /// </summary>
    private static readonly Color RowCompleteColor = new Color(0.82f, 0.93f, 0.84f);
    private static readonly Color RowIncompleteColor = new Color(0.95f, 0.82f, 0.82f);
    private static readonly Color AccentButtonColor = new Color(0.2f, 0.55f, 0.9f);
    private static readonly Color HideButtonColor = new Color(0.55f, 0.58f, 0.63f);
    private static readonly Color ScrollbarTrackColor = new Color(0f, 0f, 0f, 0.08f);
    private static readonly Color ScrollbarHandleColor = new Color(0.6f, 0.6f, 0.6f, 0.9f);
    private static readonly Color SeparatorColor = new Color(0f, 0f, 0f, 0.15f);

    /// <summary>
    /// The dialog is centred on the panel, and every position below is an offset from the dialog
    /// centre.
    /// </summary>
    private static readonly Vector2 DialogSize = new Vector2(1900f, 1040f);
    private static readonly Vector2 TitleSize = new Vector2(1400f, 50f);
    private static readonly Vector2 TitlePosition = new Vector2(0f, 410f);
    private static readonly Vector2 ToggleButtonSize = new Vector2(240f, 44f);
    private static readonly Vector2 TogglePosition = new Vector2(-130f, 350f);
    private static readonly Vector2 ResetPosition = new Vector2(130f, 350f);
    private static readonly Vector2 SourceToggleButtonSize = new Vector2(300f, 44f);
    private static readonly Vector2 SourceTogglePosition = new Vector2(560f, 350f);
    /// <summary>
    /// Key passed to the tutorial manager; the source toggle button is shown only after this
    /// tutorial has been seen.
    /// </summary>
    private const string NewFlowCreationUnlockTutorialKey = "RENRIRENTutorial9";
    /// <summary>
    /// Centred at (-14, -148) with height 490, the viewport spans y -393 to 97 and x -864 to 836.
    /// The vertical scrollbar at x 851 (842 to 860) sits just right of it, and the horizontal one
    /// at y -408 just below it.
    /// </summary>
    private static readonly Vector2 ViewportSize = new Vector2(1700f, 490f);
    private static readonly Vector2 ViewportPosition = new Vector2(-14f, -148f);
    private static readonly Vector2 ScrollbarSize = new Vector2(18f, 490f);
    private static readonly Vector2 ScrollbarPosition = new Vector2(851f, -148f);
    private static readonly Vector2 HScrollbarSize = new Vector2(1700f, 18f);
    private static readonly Vector2 HScrollbarPosition = new Vector2(-14f, -408f);
    private static readonly Vector2 CloseButtonSize = new Vector2(220f, 64f);
    private static readonly Vector2 ClosePosition = new Vector2(0f, -468f);

    /// <summary>
    /// Indexed by the column index constants below. Entries 4 to 11 are question columns, found as
    /// FirstQuestionColumnIndex plus the question index. With every column visible the content is
    /// 2490 wide (see GetContentWidth).
    /// </summary>
    private static readonly float[] ColumnWidths =
    {
        50f, // Hide
        200f, // Flow Name
        90f, // From
        240f, // To
        220f, // Question 1
        220f, // Question 2
        220f, // Question 3
        220f, // Question 4
        220f, // Question 5
        220f, // Question 6
        220f, // Question 7
        220f // Question 8
    };

    /// <summary>
    /// Height of the header strip. The question header text (168 high at y -13) and the column hide
    /// button (at y 90) both sit inside its -103 to 103 range.
    /// </summary>
    private const float HeaderHeight = 206f;
    private const float ColumnToggleButtonSize = 20f;
    private const float RowHideButtonSize = 32f;
    private const float HeaderFontSize = 13f;
    /// <summary>
    /// Collapsed row height. It is also the fixed height of the name and From cells and of the
    /// empty hint.
    /// </summary>
    private const float RowHeight = 64f;
    private const float RowHeightExpanded = 170f;
    /// <summary>
    /// Read only when a row is built and by ApplyDisplayMode, so flipping showFreeText by itself
    /// does not resize anything.
    /// </summary>
    private float CurrentRowHeight => showFreeText ? RowHeightExpanded : RowHeight;
    // Each question cell shows its rating (or value) and, while the free text is shown, the answer text below it;
    // when a column is collapsed, all columns after it shift left
    private const float ThumbSize = 48f;
    private const float ColumnGap = 10f;
    /// <summary>
    /// Used as the left and right padding of the content layout group, which is why header cells
    /// add it by hand to line up with the row cells.
    /// </summary>
    private const float RowPaddingX = ColumnGap * 2f;
    private const int RowHideColumnIndex = 0;
    private const int FlowNameColumnIndex = 1;
    private const int FromColumnIndex = 2;
    private const int ToColumnIndex = 3;
    private const int FirstQuestionColumnIndex = 4;
    private const int QuestionColumnCount = 8;
    /// <summary>
    /// One question source is shared by the headers, the cells, the completion checks and the
    /// answer dialogs opened from rows. ToggleQuestionSource swaps it between the two singletons.
    /// </summary>
    private IFlowQuestionSource activeSource = InnovationQuestionSource.Instance;
    /// <summary>
    /// Filled by the localization handlers and empty until their strings arrive;
    /// RefreshSourceToggleLabel picks one of them.
    /// </summary>
    private string toggleToCreationLabel = "";
    private string toggleToInnovationLabel = "";
    /// <summary>
    /// One flag per question index. The flags survive source switches, and any question index at or
    /// past the source's Count counts as hidden regardless of its flag.
    /// </summary>
    private readonly bool[] questionColumnHidden = new bool[QuestionColumnCount];
    /// <summary>
    /// Flow ids that Rebuild skips until ResetVisibility clears them.
    /// </summary>
    private readonly HashSet<Guid> hiddenFlowIds = new HashSet<Guid>();
    /// <summary>
    /// Holds two entries per visible question, its header text and its hide button. Both are
    /// children of headerContent and are destroyed at each rebuild.
    /// </summary>
    private readonly List<GameObject> questionHeaderCells = new List<GameObject>();
    /// <summary>
    /// One entry per built row, cleared at each rebuild and walked every frame by
    /// RefreshRowCompleteness.
    /// </summary>
    private readonly List<RowVisual> rowVisuals = new List<RowVisual>();
    /// <summary>
    /// Handlers for labels that live as long as the dialog; they are unsubscribed only in
    /// OnDestroy.
    /// </summary>
    private readonly List<(LocalizedString localized, LocalizedString.ChangeHandler handler)> bindings = new();
    /// <summary>
    /// Handlers for texts inside the scroll content. ClearRowBindings unsubscribes them on every
    /// rebuild because their texts are destroyed.
    /// </summary>
    private readonly List<(LocalizedString localized, LocalizedString.ChangeHandler handler)> rowBindings = new();
    /// <summary>
    /// Both strings are set by the handlers from BindToggleLabels; RefreshToggleLabel shows one of
    /// them.
    /// </summary>
    private string showTextLabel = "";
    private string hideTextLabel = "";

    // Cached per-row visuals so the green/red completion state (and the text cells) can be refreshed every
    // frame without rebuilding the whole dialog
    private sealed class RowVisual
    {
        public Guid flowId;
        public Image background;
        /// <summary>
        /// Completion state last applied to the colours and raycast targets. RefreshRowCompleteness
        /// acts only when the source's answer differs from it.
        /// </summary>
        public bool wasComplete;
        /// <summary>
        /// One entry per visible question column, in question order.
        /// </summary>
        public readonly List<QuestionCellVisual> questionCells = new List<QuestionCellVisual>();
    }

    private class QuestionCellVisual
    {
        /// <summary>
        /// An index into the active source's questions, not the table column index.
        /// </summary>
        public int questionIndex;
        public TextMeshProUGUI primaryText;
        public TextMeshProUGUI secondaryText;
        public Image clickOverlay;
    }

    // Relays a left click on a row background or question cell to the innovation flow dialog
    private class RowClickRelay : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Set right after AddComponent; while it is null, a click does nothing.
        /// </summary>
        public Action onLeftClick;

        public void OnPointerClick(PointerEventData eventData)
        {
            // Right and middle clicks are ignored.
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            onLeftClick?.Invoke();
        }
    }

    /// <summary>
    /// Creates the canvas on the first call. Every call then rebuilds from the current map before
    /// showing the panel, so flows added since the last opening appear.
    /// </summary>
    public static void Show()
    {
        if (instance == null)
        {
            instance = CreateInstance();
        }

        // Cleared so that a later Tab press hides the panel normally; only that Tab press sets it
        // again.
        instance.hiddenByTab = false;
        instance.Rebuild();
        instance.panel.SetActive(true);
    }

    // Listen for Tab, and toggle the overview accordingly
    private void Update()
    {
        if (panel == null)
        {
            return;
        }

        // Tab hides a visible panel and remembers doing so. A second Tab reopens only a panel that
        // Tab itself hid, so a panel closed with Close (which clears the flag) or never shown
        // stays closed.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            if (panel.activeSelf)
            {
                panel.SetActive(false);
                hiddenByTab = true;
            }
            else if (hiddenByTab)
            {
                panel.SetActive(true);
                hiddenByTab = false;
            }
        }

        // Checks activeInHierarchy rather than the panel's own flag, so no per-frame refresh runs
        // while either the panel or the canvas is inactive.
        if (!panel.activeInHierarchy)    
        {
            return;
        }

        RefreshRowCompleteness();
    }

    /// <summary>
    /// Returns at once if Show never created the dialog. Otherwise it only hides the panel, keeping
    /// the rows and all hide state for the next Show.
    /// </summary>
    public static void Close()
    {
        if (instance == null || instance.panel == null)
        {
            return;
        }

        instance.panel.SetActive(false);
        instance.hiddenByTab = false;
    }

    // Cheap per-frame pass over each row's cached visual state: refreshes the text cells (so primary text cells update, when mode is changed) and swaps the background color + clears the row's raycast target only when the completion state actually changes, so you can still click on a completed row to edit it
    private void RefreshRowCompleteness()
    {
        if (rowVisuals.Count == 0)
        {
            return;
        }

        // Every cell's text is reread from the source each frame, including the secondary text
        // while it is inactive, so answers edited in the flow dialog appear without a rebuild.
        foreach (var row in rowVisuals)
        {
            foreach (var cell in row.questionCells)
            {
                if (cell.primaryText != null)
                {
                    cell.primaryText.text = GetPrimaryCellText(cell.questionIndex, row.flowId);
                }

                if (cell.secondaryText != null)
                {
                    cell.secondaryText.text = GetSecondaryCellText(row.flowId, cell.questionIndex);
                }
            }

            bool complete = activeSource.IsComplete(row.flowId);
            if (complete == row.wasComplete)
            {
                continue;
            }

            row.wasComplete = complete;
            if (row.background != null)
            {
                row.background.color = complete ? RowCompleteColor : RowIncompleteColor;
                // An incomplete row takes clicks on its background and opens the dialog at its
                // start. A complete row instead hands clicks to its per-question overlays, which
                // are set to the opposite value below.
                row.background.raycastTarget = !complete;
            }

            foreach (var cell in row.questionCells)
            {
                if (cell.clickOverlay != null)
                {
                    cell.clickOverlay.raycastTarget = complete;
                }
            }
        }
    }

    /// <summary>
    /// True only while the panel is hidden by a Tab press from Update; Show and Close both clear
    /// it.
    /// </summary>
    private bool hiddenByTab;

    /// <summary>
    /// Recreates everything that depends on data or column visibility. Row bindings are cleared
    /// before new rows bind, and the content width is set before the headers and rows read column
    /// positions.
    /// </summary>
    private void Rebuild()
    {
        RefreshSourceToggleVisibility();

        // Iterates backwards and detaches each child before Destroy, because Destroy only takes
        // effect at the end of the frame. If left attached, the old rows would still be counted by
        // the forced layout rebuild further down.
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            Transform child = content.GetChild(i);
            child.SetParent(null, false);
            Destroy(child.gameObject);
        }

        ClearRowBindings();
        rowVisuals.Clear();

        // Question headers live on the fixed header row (not inside the scrolling content)
        foreach (GameObject cell in questionHeaderCells)
        {
            if (cell != null)
            {
                Destroy(cell);
            }
        }

        questionHeaderCells.Clear();

        // The width depends on which question columns are visible, so it is recomputed here. The
        // layout group then stretches each row to this width minus the padding.
        var contentWidth = GetContentWidth();
        content.sizeDelta = new Vector2(contentWidth, content.sizeDelta.y);

        // The header row tracks the content width so its questions line up with the data cells
        headerContent.sizeDelta = new Vector2(contentWidth, HeaderHeight);

        for (var questionIndex = 0; questionIndex < activeSource.Count; questionIndex++)
        {
            if (IsQuestionColumnHidden(questionIndex))
            {
                continue;
            }

            // For example, question 0 goes in column 4 and question 7 in column 11.
            var questionColumnIndex = FirstQuestionColumnIndex + questionIndex;

            questionHeaderCells.Add(
                CreateQuestionHeaderText(headerContent, questionColumnIndex, activeSource.GetBody(questionIndex))
                    .gameObject);
            questionHeaderCells.Add(BuildColumnHideButton(headerContent, questionColumnIndex, questionIndex));
        }

        // the rows to be shown are only flows, which are "your", meaning you are the source of the flow
        List<Flow> outgoing =
            (RENRIRENManager.Instance?.CurrentMap?.Flows ?? new List<Flow>())
            .Where(f => f.FromRoleId == (RENRIRENManager.Instance?.YouRoleId ?? Guid.Empty) && !f.IsNew)
            .ToList();

        // With no manager or map the list is empty, and with no manager the role id compared
        // against is Guid.Empty. Flows marked IsNew are left out. The two hint keys tell "no
        // outgoing flows at all" apart from "flows exist but none was shown".
        if (outgoing.Count == 0)
        {
            BuildEmptyHint("innovation_overview_empty");
        }
        else
        {
            var shownFlows = 0;
            foreach (var flow in outgoing)
            {
                // Rows the user chose to hide are skipped
                if (hiddenFlowIds.Contains(flow.Id))
                {
                    continue;
                }

                // Looks up the target role on the current map. A flow whose role can't be found is
                // logged and skipped, and it does not count toward shownFlows.
                var toRole =
                    RENRIRENManager.Instance?.CurrentMap?.Roles?.FirstOrDefault(r => r.Id == flow.ToRoleId);

                if (toRole == null)
                {
                    Debug.LogWarning($"[InnovationOverviewPrompt] Wertfluss {flow.Id} ohne auflösbare 'Zu'-Rolle übersprungen.");
                    continue;
                }

                BuildRow(flow, toRole);
                shownFlows++;
            }

            if (shownFlows == 0)
            {
                BuildEmptyHint("innovation_overview_all_hidden");
            }
        }

        // Forces the layout group and size fitter to size the content now, so the scroll positions
        // set next apply to the new size rather than the old one.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);

        if (scrollRect != null)
        {
            // Every rebuild scrolls back to the top left
            scrollRect.verticalNormalizedPosition = 1f;
            scrollRect.horizontalNormalizedPosition = 0f;
        }

        // Resetting the horizontal position moves the content, so the header is resynced here as
        // well.
        SyncHeaderScroll();
    }

    /// <summary>
    /// Placed as the only layout child of the content at collapsed row height. Its text is a row
    /// binding, so the next rebuild removes it together with its handler.
    /// </summary>
    private void BuildEmptyHint(string key)
    {
        var hint = new GameObject("EmptyHint", typeof(RectTransform));
        hint.transform.SetParent(content, false);
        var layout = hint.AddComponent<LayoutElement>();
        layout.minHeight = RowHeight;
        layout.preferredHeight = RowHeight;

        var text = hint.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = 22f;
        text.color = InkColor;
        text.fontStyle = FontStyles.Italic;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.raycastTarget = false;
        BindRowLocalized(text, key);
    }

    /// <summary>
    /// Creates one row under the content at the current row height. It adds the hide button, name,
    /// From, To and question cells at offsets inside the row, then records the visuals that
    /// RefreshRowCompleteness and ApplyDisplayMode update later.
    /// </summary>
    private void BuildRow(Flow flow, Role toRole)
    {
        var isComplete = activeSource.IsComplete(flow.Id);
        var flowId = flow.Id;
        var row = CreateRowContainer("Row", content, CurrentRowHeight);

        // The Image on the row object is both the background and the row's click target.
        // ApplyDisplayMode later finds the row's LayoutElement through it, since both sit on the
        // same GameObject.
        var rowImage = row.gameObject.AddComponent<Image>();
        rowImage.color = isComplete ? RowCompleteColor : RowIncompleteColor;
        rowImage.raycastTarget = !isComplete;

        // The lambda reads the activeSource field at click time. Switching sources rebuilds every
        // row, so this is the source the row was built with.
        row.gameObject.AddComponent<RowClickRelay>().onLeftClick = () =>
        {
            InnovationFlowPrompt.Show(flowId, source: activeSource);
        };

        BuildRowHideButton(row, flow.Id);

        var nameText = CreateCellText(row, FlowNameColumnIndex, InkColor);
        nameText.fontStyle = FontStyles.Bold;
        nameText.text = flow.Label ?? string.Empty;

        var fromText = CreateCellText(row, FromColumnIndex, InkColor);
        // Localized source column value, always the current player's own role
        BindRowLocalized(fromText, "you");

        BuildToCell(row, toRole);

        var rowVisual = new RowVisual { flowId = flowId, background = rowImage, wasComplete = isComplete };

        // Builds the same visible question columns as the header loop in Rebuild, so cells line up
        // under their headers.
        for (var questionIndex = 0; questionIndex < activeSource.Count; questionIndex++)
        {
            if (IsQuestionColumnHidden(questionIndex))
            {
                continue;
            }

            var questionColumnIndex = FirstQuestionColumnIndex + questionIndex;
            // A C# for loop shares one variable across all iterations, so the lambda below needs
            // this copy. Capturing questionIndex directly would open every cell at the value left
            // after the loop.
            var capturedQuestionIndex = questionIndex;
            var questionCell = new QuestionCellVisual { questionIndex = questionIndex };

            // Primary cell: the rating label (for innovation questions) or the number/free input. Always shown
            questionCell.primaryText = CreateQuestionPrimaryText(row, questionColumnIndex);
            questionCell.primaryText.text =
                GetPrimaryCellText(questionIndex, flowId);

            // Secondary cell: the answer text; hidden in the collapsed "title only" mode
            questionCell.secondaryText = CreateQuestionSecondaryText(row, questionColumnIndex);
            questionCell.secondaryText.text = GetSecondaryCellText(flowId, questionIndex);
            // Built in both modes so ApplyDisplayMode can show it later without a rebuild.
            questionCell.secondaryText.gameObject.SetActive(showFreeText);

            // An invisible overlay above the cell opens the answer dialog for this flow at this question
            questionCell.clickOverlay = BuildCellClickOverlay(
                row,
                questionColumnIndex,
                CurrentRowHeight,
                isComplete,
                () => InnovationFlowPrompt.Show(
                    flowId,
                    startAtQuestionIndex: capturedQuestionIndex,
                    source: activeSource));
            rowVisual.questionCells.Add(questionCell);
        }

        // Registered only after all its cells exist, so the per-frame refresh never sees a
        // half-built row.
        rowVisuals.Add(rowVisual);
    }

    /// <summary>
    /// For rating questions, the stored rating is a string holding an option index. Rating "2" with
    /// five options shows options[2], while an empty, non-numeric, negative or too large value, or
    /// missing options, shows nothing. Other questions show their answer text directly, which the
    /// secondary cell then repeats.
    /// </summary>
    private string GetPrimaryCellText(int questionIndex, Guid flowId)
    {
        if (activeSource.RequiresRating(questionIndex))
        {
            var rating = activeSource.GetRating(flowId, questionIndex);
            var options = activeSource.GetOptions(questionIndex);
            if (int.TryParse(rating, out var ratingIndex) && options != null && ratingIndex >= 0 && ratingIndex < options.Length)
            {
                return options[ratingIndex];
            }

            return string.Empty;
        }

        return activeSource.GetText(flowId, questionIndex);
    }

    /// <summary>
    /// Always the stored answer text, whatever the question kind, so rating questions show their
    /// rating on top and the text below.
    /// </summary>
    private string GetSecondaryCellText(Guid flowId, int questionIndex)
    {
        return activeSource.GetText(flowId, questionIndex);
    }

    /// <summary>
    /// Flips the mode, then updates the button label and reflows the existing rows. No Rebuild
    /// runs, so the scroll position and row bindings are kept.
    /// </summary>
    private void ToggleDisplayMode()
    {
        showFreeText = !showFreeText;
        RefreshToggleLabel();
        ApplyDisplayMode();
    }

    // Reflows the already-built rows for the current display mode without rebuilding (and relocalizing) the
    // whole dialog: sets the row heights, hides/shows the free text and resizes the overlays so the whole
    // cell stays clickable, then rebuilds the layout so the rows take their new size immediately
    private void ApplyDisplayMode()
    {
        // Read once after showFreeText has been flipped: 170 when the text is shown, 64 when it is
        // not.
        var rowHeight = CurrentRowHeight;

        foreach (var row in rowVisuals)
        {
            // A row without a background keeps its old height.
            var rowLayout = row.background != null ? row.background.GetComponent<LayoutElement>() : null;
            if (rowLayout != null)
            {
                rowLayout.minHeight = rowHeight;
                rowLayout.preferredHeight = rowHeight;
            }

            foreach (var cell in row.questionCells)
            {
                if (cell.secondaryText != null)
                {
                    cell.secondaryText.gameObject.SetActive(showFreeText);
                }

                if (cell.clickOverlay != null)
                {
                    // Only the overlay height changes; its x position and width stay, because
                    // columns don't move between modes.
                    var overlayRect = (RectTransform)cell.clickOverlay.transform;
                    overlayRect.sizeDelta = new Vector2(overlayRect.sizeDelta.x, rowHeight);
                }
            }
        }

        // Applies the new row heights at once, so the content and scroll range fit the new height
        // in this same frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
    }

    /// <summary>
    /// The button names the action it will take. It shows the "show" label while free text is
    /// hidden and the "hide" label while it is shown.
    /// </summary>
    private void RefreshToggleLabel()
    {
        if (toggleButtonLabel == null)
        {
            return;
        }

        toggleButtonLabel.text = showFreeText ? hideTextLabel : showTextLabel;
    }

    /// <summary>
    /// Fills the To column with a thumbnail and two stacked lines. With every column visible, the
    /// column starts at x 370, the thumbnail at 374, and the text at 370 + 48 + 12 = 430 with width
    /// 240 - 48 - 16 = 176, ending at 606 inside the column's edge at 610.
    /// </summary>
    private void BuildToCell(RectTransform rowRect, Role toRole)
    {
        var x = GetColumnX(ToColumnIndex);
        // Null when there is no map controller or no collab is found for the role; the name line
        // then falls back to the role's own name.
        var collab = MapController.Instance?.GetCollab(toRole.CollabId);

        var thumb = new GameObject("Thumb", typeof(RectTransform));
        var thumbRect = (RectTransform)thumb.transform;
        thumbRect.SetParent(rowRect, false);
        thumbRect.anchorMin = new Vector2(0f, 0.5f);
        thumbRect.anchorMax = new Vector2(0f, 0.5f);
        thumbRect.pivot = new Vector2(0f, 0.5f);
        thumbRect.anchoredPosition = new Vector2(x + 4f, 0f);
        thumbRect.sizeDelta = new Vector2(ThumbSize, ThumbSize);

        var thumbImage = thumb.AddComponent<RawImage>();
        thumbImage.raycastTarget = false;
        RawImageUtil.SetTexture(thumbImage, CollabPreviewStudio.GetOrCreate(collab));

        var textX = x + ThumbSize + 12f;
        var textWidth = ColumnWidths[ToColumnIndex] - ThumbSize - 16f;

        // Two lines next to the thumbnail, 11px above and below the row's center line
        var collabName = CreateStackedCellText(rowRect, textX, 11f, textWidth, InkColor);
        collabName.fontStyle = FontStyles.Bold;
        collabName.text = collab != null ? collab.Name : toRole.Name;

        // Without a map controller, the description line uses the same ink colour as the name.
        var roleColor = MapController.Instance != null ? MapController.Instance.RoleTextColor : InkColor;
        var roleDescription = CreateStackedCellText(rowRect, textX, -11f, textWidth, roleColor);
        roleDescription.fontStyle = FontStyles.Italic;
        roleDescription.text = toRole.Description ?? string.Empty;
    }

    // An invisible click catcher above a question's cells that forwards left clicks to open the cell's
    // answer dialog; the cell labels themselves don't take raycasts
    private Image BuildCellClickOverlay(RectTransform rowRect, int columnIndex, float height, bool raycastActive, Action onClick)
    {
        var x = GetColumnX(columnIndex);
        var width = ColumnWidths[columnIndex];

        var overlay = new GameObject($"Click{columnIndex}", typeof(RectTransform));
        var overlayRect = (RectTransform)overlay.transform;
        overlayRect.SetParent(rowRect, false);
        overlayRect.anchorMin = new Vector2(0f, 0.5f);
        overlayRect.anchorMax = new Vector2(0f, 0.5f);
        overlayRect.pivot = new Vector2(0f, 0.5f);
        overlayRect.anchoredPosition = new Vector2(x, 0f);
        // The height is the row height at build time; ApplyDisplayMode resizes it when the mode
        // changes.
        overlayRect.sizeDelta = new Vector2(width, height);

        var image = overlay.AddComponent<Image>();
        // A clear colour keeps the overlay invisible while it can still receive raycasts when
        // enabled.
        image.color = Color.clear;
        // Disabled while the row is incomplete (red), so clicks reach the row background below instead
        image.raycastTarget = raycastActive;

        overlay.AddComponent<RowClickRelay>().onLeftClick = onClick;

        return image;
    }

    // Visible columns in order: [Hide][Flow Name][From][To][question1]...[question8] and hidden columns are
    // skipped entirely, shifting everything after them left
    private bool IsColumnVisible(int columnIndex)
    {
        // Only question columns can be hidden. The hide, name, From and To columns, and any index
        // past the question range, count as visible.
        return columnIndex < FirstQuestionColumnIndex ||
               columnIndex >= FirstQuestionColumnIndex + QuestionColumnCount ||
               !IsQuestionColumnHidden(columnIndex - FirstQuestionColumnIndex);
    }

    /// <summary>
    /// A question also counts as hidden when the active source has fewer questions. For example, a
    /// source with five questions leaves columns 9 to 11 out of every width and position.
    /// </summary>
    private bool IsQuestionColumnHidden(int questionIndex)
    {
        return questionColumnHidden[questionIndex] || !(questionIndex < activeSource.Count);
    }

    /// <summary>
    /// Adds the width plus one gap of every visible column before the given one, without checking
    /// the given column's own visibility. With all columns visible, column 4 starts at
    /// (50+10)+(200+10)+(90+10)+(240+10) = 620. If question 0 is hidden, column 5 also starts at
    /// 620.
    /// </summary>
    private float GetColumnX(int columnIndex)
    {
        var x = 0f;
        for (var i = 0; i < columnIndex; i++)
        {
            if (!IsColumnVisible(i))
            {
                continue;
            }

            x += ColumnWidths[i] + ColumnGap;
        }

        return x;
    }

    /// <summary>
    /// Visible widths, plus one gap between each neighbouring pair, plus left and right padding.
    /// All visible gives 2340 + 11 × 10 + 40 = 2490, wider than the 1700 viewport, so the table
    /// scrolls sideways. With five questions it gives 1680 + 80 + 40 = 1800.
    /// </summary>
    private float GetContentWidth()
    {
        var totalColumnWidth = 0f;
        var visibleColumns = 0;
        for (var i = 0; i < ColumnWidths.Length; i++)
        {
            if (!IsColumnVisible(i))
            {
                continue;
            }

            totalColumnWidth += ColumnWidths[i];
            visibleColumns++;
        }

        var totalGaps = visibleColumns > 0 ? (visibleColumns - 1) * ColumnGap : 0f;
        return totalColumnWidth + totalGaps + RowPaddingX * 2f;
    }

    // The button sits near the question column's right edge; collapsing the column shifts the columns after it left
    private GameObject BuildColumnHideButton(RectTransform parent, int columnIndex, int questionIndex)
    {
        // Header cells add RowPaddingX because headerContent has no layout padding, unlike the row
        // content.
        var columnLeft = GetColumnX(columnIndex) + RowPaddingX;
        var columnWidth = ColumnWidths[columnIndex];
        // For column 4 with all columns visible, columnLeft is 640 and centerX = 640 + 220 - 20 -
        // 4 = 836. Adding ColumnGap puts the 20-wide button's centre at 846, so it spans 836 to
        // 856 inside the column's 640 to 860 range.
        var centerX = columnLeft + columnWidth - RowPaddingX - 4f;

        var hideButton = new GameObject($"HideColumn{columnIndex}", typeof(RectTransform));
        var buttonRect = (RectTransform)hideButton.transform;
        // Being 90 above the header centre puts the button near the top of the 206-high header,
        // above the question text at -97 to 71.
        var centerYPosition = 90f;
        buttonRect.SetParent(parent, false);
        buttonRect.anchorMin = new Vector2(0f, 0.5f);
        buttonRect.anchorMax = new Vector2(0f, 0.5f);
        buttonRect.pivot = new Vector2(0.5f, 0.5f);
        buttonRect.anchoredPosition = new Vector2(centerX + ColumnGap, centerYPosition);
        buttonRect.sizeDelta = new Vector2(ColumnToggleButtonSize, ColumnToggleButtonSize);
        var background = hideButton.AddComponent<Image>();
        background.sprite = UISprites.RoundedRect;
        background.type = Image.Type.Sliced;
        background.color = HideButtonColor;
        var button = hideButton.AddComponent<Button>();
        button.targetGraphic = background;
        // Hiding a column needs a full Rebuild because every later column, header and overlay
        // shifts left. The flag stays set until ResetVisibility.
        button.onClick.AddListener(() =>
        {
            questionColumnHidden[questionIndex] = true;
            Rebuild();
        });

        var arrow = CreateText("Arrow", buttonRect, Vector2.zero, Vector2.zero, HeaderFontSize, Color.white);
        StretchToParent((RectTransform)arrow.transform);
        arrow.alignment = TextAlignmentOptions.Center;
        arrow.text = "^";
        return background.gameObject;
    }
    /// <summary>
    /// Places the row's hide button centred in column 0, at x 25, since that column is never hidden
    /// and starts at 0. Clicking it adds the flow id to hiddenFlowIds and rebuilds, so the row
    /// stays hidden across Show calls until a reset.
    /// </summary>
    private void BuildRowHideButton(RectTransform rowRect, Guid flowId)
    {
        var columnLeft = GetColumnX(RowHideColumnIndex);
        var columnWidth = ColumnWidths[RowHideColumnIndex];

        var hideButton = new GameObject("HideRow", typeof(RectTransform));
        var buttonRect = (RectTransform)hideButton.transform;
        buttonRect.SetParent(rowRect, false);
        buttonRect.anchorMin = new Vector2(0f, 0.5f);
        buttonRect.anchorMax = new Vector2(0f, 0.5f);
        buttonRect.pivot = new Vector2(0.5f, 0.5f);
        buttonRect.anchoredPosition = new Vector2(columnLeft + columnWidth / 2f, 0f);
        buttonRect.sizeDelta = new Vector2(RowHideButtonSize, RowHideButtonSize);
        var background = hideButton.AddComponent<Image>();
        background.sprite = UISprites.RoundedRect;
        background.type = Image.Type.Sliced;
        background.color = HideButtonColor;
        var button = hideButton.AddComponent<Button>();
        button.targetGraphic = background;
        button.onClick.AddListener(() =>
        {
            hiddenFlowIds.Add(flowId);
            Rebuild();
        });

        var arrow = CreateText("Arrow", buttonRect, Vector2.zero, Vector2.zero, 16f, Color.white);
        StretchToParent((RectTransform)arrow.transform);
        arrow.alignment = TextAlignmentOptions.Center;
        arrow.text = "<";
    }

    /// <summary>
    /// Unhides all columns and rows at once; the display mode and question source are left
    /// unchanged.
    /// </summary>
    private void ResetVisibility()
    {
        Array.Clear(questionColumnHidden, 0, questionColumnHidden.Length);
        hiddenFlowIds.Clear();
        Rebuild();
    }

    /// <summary>
    /// Single-line cell centred vertically with RowHeight. In expanded mode it stays 64 high around
    /// the row centre while the row grows. Overflow ends in an ellipsis, and the text takes no
    /// raycasts, so clicks fall through to the row or an overlay.
    /// </summary>
    private TextMeshProUGUI CreateCellText(RectTransform rowRect, int columnIndex, Color color)
    {
        var x = GetColumnX(columnIndex);
        var width = ColumnWidths[columnIndex];

        var node = new GameObject($"Cell{columnIndex}", typeof(RectTransform));
        var rect = (RectTransform)node.transform;
        rect.SetParent(rowRect, false);
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = new Vector2(x, 0f);
        rect.sizeDelta = new Vector2(width, RowHeight);

        var text = node.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = 20f;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Anchored to the row's top edge, so the line keeps its place when the row grows in expanded
    /// mode.
    /// </summary>
    private TextMeshProUGUI CreateQuestionPrimaryText(RectTransform rowRect, int columnIndex)
    {
        var x = GetColumnX(columnIndex);
        var width = ColumnWidths[columnIndex];

        var node = new GameObject($"Rating{columnIndex}", typeof(RectTransform));
        var rect = (RectTransform)node.transform;
        rect.SetParent(rowRect, false);
        // Single line anchored to the top of the row, 8px below its upper edge
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -8f);
        // It is 26 high, from y -8 down to -34; the secondary text starts at -38 just below it.
        rect.sizeDelta = new Vector2(width, ColumnToggleStripHeight);

        var text = node.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = 20f;
        text.color = InkColor;
        text.alignment = TextAlignmentOptions.Top;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        return text;
    }

    // Below the single-line primary cell, with a small inset on both sides; longer text is truncated
    private TextMeshProUGUI CreateQuestionSecondaryText(RectTransform rowRect, int columnIndex)
    {
        var x = GetColumnX(columnIndex);
        var width = ColumnWidths[columnIndex];

        var node = new GameObject($"Text{columnIndex}", typeof(RectTransform));
        var rect = (RectTransform)node.transform;
        rect.SetParent(rowRect, false);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x + 6f, -38f);
        // At 124 high from -38, it ends at -162, inside the 170-high expanded row; in the 64-high
        // collapsed row it is inactive.
        rect.sizeDelta = new Vector2(width - 12f, 124f);

        var text = node.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = 14f;
        text.color = InkColor;
        text.fontStyle = FontStyles.Italic;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Truncate;
        text.raycastTarget = false;
        return text;
    }

    // One line of the two-line To cell (offset relative to the row center, like the other cells)
    private TextMeshProUGUI CreateStackedCellText(RectTransform rowRect, float x, float y, float width, Color color)
    {
        var node = new GameObject("Label", typeof(RectTransform));
        var rect = (RectTransform)node.transform;
        rect.SetParent(rowRect, false);
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = new Vector2(x, y);
        // Each line is 22 high, so the lines at +11 and -11 meet at the row centre without
        // overlapping.
        rect.sizeDelta = new Vector2(width, 22f);

        var text = node.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = 18f;
        text.color = color;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Only the LayoutElement sets the height; the width comes from the content's layout group,
    /// which forces children to full width.
    /// </summary>
    private static RectTransform CreateRowContainer(string name, RectTransform parent, float height)
    {
        var node = new GameObject(name, typeof(RectTransform));
        node.transform.SetParent(parent, false);

        var layout = node.AddComponent<LayoutElement>();
        layout.minHeight = height;
        layout.preferredHeight = height;

        return (RectTransform)node.transform;
    }

    /// <summary>
    /// Header counterpart of CreateCellText, spanning the full header height and shifted by
    /// RowPaddingX to line up with the padded rows.
    /// </summary>
    private TextMeshProUGUI CreateHeaderCellText(RectTransform parent, int columnIndex, Color color)
    {
        var columnLeft = GetColumnX(columnIndex) + RowPaddingX;
        var width = ColumnWidths[columnIndex];

        var node = new GameObject($"HeaderCell{columnIndex}", typeof(RectTransform));
        var rect = (RectTransform)node.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = new Vector2(columnLeft, 0f);
        rect.sizeDelta = new Vector2(width, HeaderHeight);

        var text = node.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = 20f;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        return text;
    }
    // Lives in the fixed header row (outside the scrolling content), so long questions wrap over several lines
    // without affecting any rows below it
    private TextMeshProUGUI CreateQuestionHeaderText(RectTransform parent, int columnIndex, string questionBody)
    {
        var columnLeft = GetColumnX(columnIndex) + RowPaddingX;
        var width = ColumnWidths[columnIndex];

        var node = new GameObject($"HeaderCell{columnIndex}", typeof(RectTransform));
        var rect = (RectTransform)node.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        // Inset 6 on each side of the column and moved 13 down, so the text (-97 to 71 within the
        // header) stays clear of the hide button at 90.
        rect.anchoredPosition = new Vector2(columnLeft + 6f, -13f);
        rect.sizeDelta = new Vector2(width - 12f, 168f);

        var text = node.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.text = questionBody;
        text.fontSize = HeaderFontSize;
        text.color = InkColor;
        text.fontStyle = FontStyles.Bold;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Truncate;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Builds a screen-space overlay canvas with sorting order 90, so it draws above canvases with
    /// lower orders. It scales against 1920×1080 with width and height weighted equally. The
    /// GraphicRaycaster lets the buttons and click relays on it receive pointer events.
    /// </summary>
    private static InnovationOverviewPrompt CreateInstance()
    {
        var canvasObject = new GameObject("InnovationOverviewPromptCanvas", typeof(RectTransform));
        var canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 90;

        var scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        canvasObject.AddComponent<GraphicRaycaster>();

        var component = canvasObject.AddComponent<InnovationOverviewPrompt>();
        component.Build();
        return component;
    }

    /// <summary>
    /// Creates the static frame once; rows and question headers are added later by Rebuild. The
    /// panel is left inactive, so nothing shows until Show.
    /// </summary>
    private void Build()
    {
        panel = new GameObject("Panel", typeof(RectTransform));
        var panelRect = (RectTransform)panel.transform;
        panelRect.SetParent(transform, false);
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.sizeDelta = Vector2.zero;

        // Full-screen dim overlay. Its Image takes raycasts by default, so clicks inside the panel
        // stop here instead of reaching UI on lower canvases.
        var overlayImage = panel.AddComponent<Image>();
        overlayImage.color = OverlayColor;

        var dialogRect = CreateRect("Dialog", panelRect, Vector2.zero, DialogSize);
        var dialogImage = dialogRect.gameObject.AddComponent<Image>();
        dialogImage.sprite = UISprites.RoundedRect;
        dialogImage.type = Image.Type.Sliced;
        dialogImage.color = DialogColor;

        var title = CreateText("Title", dialogRect, TitlePosition, TitleSize, 30f, Color.black);
        title.fontStyle = FontStyles.Bold;
        title.alignment = TextAlignmentOptions.Center;
        BindLocalized(title, "innovation_overview_title");

        BuildToggleButton(dialogRect);
        BuildResetButton(dialogRect);
        // Stores the button rect that RefreshSourceToggleVisibility shows or hides on each
        // rebuild.
        BuildSourceToggleButton(dialogRect);
        BuildScrollView(dialogRect);
        BuildHeaderRow(dialogRect);

        var closeButton = BuildButton(dialogRect, "CloseButton", ClosePosition, CloseColor, Color.white, "close");
        // Close only hides the panel, so the next Show reuses this whole frame.
        closeButton.onClick.AddListener(Close);

        panel.SetActive(false);
    }

    private void BuildToggleButton(RectTransform dialog)
    {
        var buttonRect = CreateRect("ToggleButton", dialog, TogglePosition, ToggleButtonSize);

        var image = buttonRect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = AccentButtonColor;

        var button = buttonRect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(ToggleDisplayMode);

        toggleButtonLabel = CreateText("Label", buttonRect, Vector2.zero, Vector2.zero, 18f, Color.white);
        StretchToParent((RectTransform)toggleButtonLabel.transform);
        toggleButtonLabel.alignment = TextAlignmentOptions.Center;

        BindToggleLabels();
        // Sets the label from whichever strings have loaded so far; the bound handlers set it
        // again as they arrive.
        RefreshToggleLabel();
    }

    private void BuildResetButton(RectTransform dialog)
    {
        var buttonRect = CreateRect("ResetButton", dialog, ResetPosition, ToggleButtonSize);

        var image = buttonRect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = AccentButtonColor;

        var button = buttonRect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(ResetVisibility);

        var label = CreateText("Label", buttonRect, Vector2.zero, Vector2.zero, 18f, Color.white);
        StretchToParent((RectTransform)label.transform);
        label.alignment = TextAlignmentOptions.Center;
        // Bound for the dialog's lifetime, like the other fixed labels.
        BindLocalized(label, "innovation_overview_reset");
    }

    private void BuildSourceToggleButton(RectTransform dialog)
    {
        var buttonRect = CreateRect("SourceToggleButton", dialog, SourceTogglePosition, SourceToggleButtonSize);
        sourceToggleButtonRect = buttonRect;
        var image = buttonRect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = AccentButtonColor;

        var button = buttonRect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(ToggleQuestionSource);

        sourceToggleButtonLabel = CreateText("Label", buttonRect, Vector2.zero, Vector2.zero, 18f, Color.white);
        StretchToParent((RectTransform)sourceToggleButtonLabel.transform);
        sourceToggleButtonLabel.alignment = TextAlignmentOptions.Center;

        BindSourceToggleLabels();
        RefreshSourceToggleLabel();
    }

    /// <summary>
    /// Alternates between the two singleton sources, and any other source switches back to the
    /// innovation one. Column hide flags are kept, so a hidden question index stays hidden in the
    /// other source.
    /// </summary>
    private void ToggleQuestionSource()
    {
        activeSource = activeSource == InnovationQuestionSource.Instance
            ? NewFlowCreationQuestionSource.Instance
            : InnovationQuestionSource.Instance;
        RefreshSourceToggleLabel();
        Rebuild();
    }

    /// <summary>
    /// Both labels are kept in fields and RefreshSourceToggleLabel picks one, so whichever string
    /// arrives or changes with the locale, the button text is recomputed.
    /// </summary>
    private void BindSourceToggleLabels()
    {
        var toCreation = new LocalizedString("UI", "newflow_toggle_to_creation");
        LocalizedString.ChangeHandler toCreationHandler = value =>
        {
            toggleToCreationLabel = value;
            RefreshSourceToggleLabel();
        };
        toCreation.StringChanged += toCreationHandler;
        bindings.Add((toCreation, toCreationHandler));

        var toInnovation = new LocalizedString("UI", "newflow_toggle_to_innovation");
        LocalizedString.ChangeHandler toInnovationHandler = value =>
        {
            toggleToInnovationLabel = value;
            RefreshSourceToggleLabel();
        };
        toInnovation.StringChanged += toInnovationHandler;
        bindings.Add((toInnovation, toInnovationHandler));
    }

    private void RefreshSourceToggleLabel()
    {
        if (sourceToggleButtonLabel == null)
        {
            return;
        }
        // The button names the source it will switch to: "to creation" while the innovation source
        // is active, "to innovation" otherwise.
        sourceToggleButtonLabel.text = ReferenceEquals(activeSource, InnovationQuestionSource.Instance) ? toggleToCreationLabel : toggleToInnovationLabel;
    }

    // Shows the question source toggle only once tutorial step 9 has been seen
    private void RefreshSourceToggleVisibility()
    {
        if (sourceToggleButtonRect == null)
        {
            return;
        }
        // Without a tutorial manager the button stays hidden. Hiding it does not change
        // activeSource.
        var unlocked = RENRIRENTutorialGuideManager.Instance?.IsTutorialSeen(NewFlowCreationUnlockTutorialKey) ?? false;
        sourceToggleButtonRect.gameObject.SetActive(unlocked);
    }
    /// <summary>
    /// Set in BuildSourceToggleButton; before Build it is null, and the refresh methods return
    /// early.
    /// </summary>
    private RectTransform sourceToggleButtonRect;
    private TextMeshProUGUI sourceToggleButtonLabel;

    // Top row: Valueflow name, From and To labels; the question headers are added per rebuild
    private void BuildHeaderRow(RectTransform dialog)
    {
        // Mirrors the scroll viewport's horizontal placement; masked so wrapped question text from long
        // questions can't spill over the dialog title above
        var headerViewport = CreateRect("HeaderViewport", dialog, new Vector2(ViewportPosition.x, HeaderY), new Vector2(ViewportSize.x, HeaderHeight));
        // RectMask2D clips the header contents to the 1700 × 206 header viewport.
        headerViewport.gameObject.AddComponent<RectMask2D>();
        // Anchored and pivoted at the left middle so SyncHeaderScroll can shift it by the
        // content's x offset. Its width is matched to the content width in Rebuild.
        headerContent = new GameObject("HeaderContent", typeof(RectTransform)).GetComponent<RectTransform>();
        headerContent.SetParent(headerViewport, false);
        headerContent.anchorMin = new Vector2(0f, 0.5f);
        headerContent.anchorMax = new Vector2(0f, 0.5f);
        headerContent.pivot = new Vector2(0f, 0.5f);
        headerContent.anchoredPosition = Vector2.zero;
        headerContent.sizeDelta = new Vector2(GetContentWidth(), HeaderHeight);

        var nameHeader = CreateHeaderCellText(headerContent, FlowNameColumnIndex, InkColor);
        nameHeader.fontStyle = FontStyles.Bold;
        BindLocalized(nameHeader, "innovation_overview_flow_name");

        var fromHeader = CreateHeaderCellText(headerContent, FromColumnIndex, InkColor);
        fromHeader.fontStyle = FontStyles.Bold;
        BindLocalized(fromHeader, "innovation_overview_from");

        var toHeader = CreateHeaderCellText(headerContent, ToColumnIndex, InkColor);
        toHeader.fontStyle = FontStyles.Bold;
        BindLocalized(toHeader, "innovation_overview_to");

        // Thin line between the header row and the rows below
        var separator = new GameObject("HeaderSeparator", typeof(RectTransform));
        var separatorRect = (RectTransform)separator.transform;
        separatorRect.SetParent(dialog, false);
        separatorRect.anchorMin = new Vector2(0.5f, 0.5f);
        separatorRect.anchorMax = new Vector2(0.5f, 0.5f);
        separatorRect.pivot = new Vector2(0.5f, 0.5f);
        // At y 108, the line sits between the header viewport's lower edge at 112 and the scroll
        // viewport's top at 97.
        separatorRect.anchoredPosition = new Vector2(ViewportPosition.x, 108f);
        separatorRect.sizeDelta = new Vector2(ViewportSize.x, 1f);
        var separatorImage = separator.AddComponent<Image>();
        separatorImage.color = SeparatorColor;
        separatorImage.raycastTarget = false;
    }

    /// <summary>
    /// Creates the clipped viewport, the content with its vertical layout, the scroll rect, and
    /// both scrollbars that drive it.
    /// </summary>
    private void BuildScrollView(RectTransform dialog)
    {
        var viewportRect = CreateRect("Viewport", dialog, ViewportPosition, ViewportSize);
        viewportRect.gameObject.AddComponent<RectMask2D>();
        // The transparent Image with raycastTarget on lets drags and wheel scrolling register over
        // empty space between and beside rows.
        var viewportImage = viewportRect.gameObject.AddComponent<Image>();
        viewportImage.color = new Color(0f, 0f, 0f, 0f);
        viewportImage.raycastTarget = true;

        content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        content.SetParent(viewportRect, false);
        // Anchored at the top left so rows grow downward from the top, and horizontal scrolling
        // makes anchoredPosition.x negative.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(0f, 1f);
        content.pivot = new Vector2(0f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = new Vector2(GetContentWidth(), 0f);

        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        // The left and right padding equal RowPaddingX, the amount header cells add by hand to
        // line up.
        layout.padding = new RectOffset((int)RowPaddingX, (int)RowPaddingX, 10, 10);
        layout.spacing = 6f;
        layout.childAlignment = TextAnchor.UpperLeft;
        // Rows get the full content width minus padding, and their height from their own
        // LayoutElement.
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        // The height follows the rows, while the width is left to Rebuild, which sets sizeDelta.x
        // directly.
        var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scrollRect = viewportRect.gameObject.AddComponent<ScrollRect>();
        scrollRect.content = content;
        scrollRect.viewport = viewportRect;
        scrollRect.horizontal = true;
        scrollRect.vertical = true;
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.scrollSensitivity = 24f;
        // Any scroll change, whether by drag, wheel or scrollbar, moves the header with it.
        scrollRect.onValueChanged.AddListener(_ => SyncHeaderScroll());

        // Called after scrollRect is assigned, since both methods attach their scrollbar to it.
        BuildScrollbar(dialog);
        BuildHorizontalScrollbar(dialog);
    }

    // The question header row sits outside the scroll viewport (so long headers can't run into the title), so
    // it is moved by hand to follow the scrolling content's horizontal offset
    private void SyncHeaderScroll()
    {
        if (headerContent == null || content == null)
        {
            return;
        }

        // Only x is copied, so the header keeps its vertical place while the rows scroll up and
        // down.
        headerContent.anchoredPosition = new Vector2(content.anchoredPosition.x, headerContent.anchoredPosition.y);
    }

    private void BuildScrollbar(RectTransform dialog)
    {
        var scrollbarRect = CreateRect("Scrollbar", dialog, ScrollbarPosition, ScrollbarSize);
        var trackImage = scrollbarRect.gameObject.AddComponent<Image>();
        trackImage.sprite = UISprites.RoundedRect;
        trackImage.type = Image.Type.Sliced;
        trackImage.color = ScrollbarTrackColor;

        var handleRect = new GameObject("Handle", typeof(RectTransform)).GetComponent<RectTransform>();
        handleRect.SetParent(scrollbarRect, false);
        handleRect.anchorMin = Vector2.zero;
        handleRect.anchorMax = Vector2.one;
        handleRect.offsetMin = Vector2.zero;
        handleRect.offsetMax = Vector2.zero;
        var handleImage = handleRect.gameObject.AddComponent<Image>();
        handleImage.sprite = UISprites.RoundedRect;
        handleImage.type = Image.Type.Sliced;
        handleImage.color = ScrollbarHandleColor;

        var scrollbar = scrollbarRect.gameObject.AddComponent<Scrollbar>();
        // BottomToTop makes value 1 the top, matching the verticalNormalizedPosition of 1 that
        // Rebuild sets.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.handleRect = handleRect;
        scrollbar.targetGraphic = handleImage;

        scrollRect.verticalScrollbar = scrollbar;
        // Permanent keeps the scrollbar visible even when all rows fit.
        scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }

    private void BuildHorizontalScrollbar(RectTransform dialog)
    {
        var scrollbarRect = CreateRect("HScrollbar", dialog, HScrollbarPosition, HScrollbarSize);
        var trackImage = scrollbarRect.gameObject.AddComponent<Image>();
        trackImage.sprite = UISprites.RoundedRect;
        trackImage.type = Image.Type.Sliced;
        trackImage.color = ScrollbarTrackColor;

        var handleRect = new GameObject("Handle", typeof(RectTransform)).GetComponent<RectTransform>();
        handleRect.SetParent(scrollbarRect, false);
        handleRect.anchorMin = Vector2.zero;
        handleRect.anchorMax = Vector2.one;
        handleRect.offsetMin = Vector2.zero;
        handleRect.offsetMax = Vector2.zero;
        var handleImage = handleRect.gameObject.AddComponent<Image>();
        handleImage.sprite = UISprites.RoundedRect;
        handleImage.type = Image.Type.Sliced;
        handleImage.color = ScrollbarHandleColor;

        var scrollbar = scrollbarRect.gameObject.AddComponent<Scrollbar>();
        // LeftToRight makes value 0 the left edge, matching the horizontalNormalizedPosition of 0
        // set in Rebuild.
        scrollbar.direction = Scrollbar.Direction.LeftToRight;
        scrollbar.handleRect = handleRect;
        scrollbar.targetGraphic = handleImage;

        scrollRect.horizontalScrollbar = scrollbar;
        scrollRect.horizontalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }

    /// <summary>
    /// Every button made here gets the close button size, and the close button is its only caller.
    /// The label uses ColumnToggleStripHeight (26) as its font size and a dialog-lifetime localized
    /// binding.
    /// </summary>
    private Button BuildButton(RectTransform dialog, string name, Vector2 position, Color color, Color labelColor, string labelKey)
    {
        var buttonRect = CreateRect(name, dialog, position, CloseButtonSize);
        var image = buttonRect.gameObject.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = color;

        var button = buttonRect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;

        var label = CreateText("Label", buttonRect, Vector2.zero, Vector2.zero, ColumnToggleStripHeight, labelColor);
        StretchToParent((RectTransform)label.transform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, labelKey);

        return button;
    }

    /// <summary>
    /// Anchors and pivots at the parent's centre, so anchoredPosition is an offset from that
    /// centre; every dialog-level placement relies on this.
    /// </summary>
    private static RectTransform CreateRect(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size)
    {
        var node = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)node.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;
        return rect;
    }

    /// <summary>
    /// No wrapping and no raycasts; callers set alignment and style after it returns.
    /// </summary>
    private TextMeshProUGUI CreateText(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size, float fontSize, Color color)
    {
        var node = CreateRect(name, parent, anchoredPosition, size);
        var text = node.gameObject.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Full anchors with a zero sizeDelta make the rect cover its parent exactly, which is why
    /// callers pass zero position and size to CreateText.
    /// </summary>
    private static void StretchToParent(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Binds a text to a key in the UI table. The handler sets the text when the string is loaded
    /// and again when the locale changes. The null check uses Unity's destroyed-object equality, so
    /// a handler that fires after its text was destroyed does nothing.
    /// </summary>
    private void BindLocalized(TMP_Text target, string key)
    {
        var localized = new LocalizedString("UI", key);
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
    /// Same as BindLocalized but recorded in rowBindings, for texts under the content that Rebuild
    /// destroys.
    /// </summary>
    private void BindRowLocalized(TMP_Text target, string key)
    {
        var localized = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            if (target != null)
            {
                target.text = value;
            }
        };
        localized.StringChanged += handler;
        rowBindings.Add((localized, handler));
    }

    /// <summary>
    /// Keeps both strings in fields instead of writing the label directly, so the label always
    /// matches the current showFreeText no matter which string loads last.
    /// </summary>
    private void BindToggleLabels()
    {
        var showText = new LocalizedString("UI", "innovation_overview_show_text");
        LocalizedString.ChangeHandler showTextHandler = value =>
        {
            showTextLabel = value;
            RefreshToggleLabel();
        };
        showText.StringChanged += showTextHandler;
        bindings.Add((showText, showTextHandler));

        var hideText = new LocalizedString("UI", "innovation_overview_hide_text");
        LocalizedString.ChangeHandler hideTextHandler = value =>
        {
            hideTextLabel = value;
            RefreshToggleLabel();
        };
        hideText.StringChanged += hideTextHandler;
        bindings.Add((hideText, hideTextHandler));
    }

    private void ClearRowBindings()
    {
        // Unsubscribing stops the localization events from calling back into destroyed row texts
        // and keeps rowBindings from growing with each rebuild.
        foreach (var (localized, handler) in rowBindings)
        {
            localized.StringChanged -= handler;
        }

        rowBindings.Clear();
    }

    private void OnDestroy()
    {
        // Clears the static field only when it refers to this object, so another instance stored
        // there is left alone.
        if (instance == this)
        {
            instance = null;
        }

        // Unsubscribes the dialog-lifetime bindings first, then the row bindings through
        // ClearRowBindings.
        foreach (var (localized, handler) in bindings)
        {
            localized.StringChanged -= handler;
        }

        bindings.Clear();
        ClearRowBindings();
    }
}

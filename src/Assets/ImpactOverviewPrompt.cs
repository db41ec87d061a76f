/*
 * Builds, on the first Show, a screen-overlay canvas holding a modal table of every value flow
 * whose target role is the local role, with one row per flow and one column per question. Rebuild
 * tears down the rows and question header cells, then recreates them from the flow list, the
 * question data and the local sets of hidden rows and columns. The header sits in its own masked
 * viewport, and its x is copied from the scrolled content so columns stay aligned. While the panel
 * is visible, Update reloads the question data every frame to refresh cell texts, row colors and
 * which element takes clicks. A click hands off to ImpactFlowPrompt.Show, either for the whole
 * flow or for one question.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// Uebersichts-Panel aller eingehenden Wertfluesse der eigenen Rolle.
/// Das Panel zeigt nur an; die Eingabe bleibt in ImpactFlowPrompt.
/// </summary>
public class ImpactOverviewPrompt : MonoBehaviour
{
    /// <summary>
    /// Positions and sizes are in dialog-local units measured from the dialog's center. The canvas
    /// scaler uses a 1920x1080 reference, so the 1900x1040 dialog nearly fills that reference area.
    /// </summary>
    private static readonly Vector2 DialogSize = new Vector2(1900f, 1040f);
    private static readonly Vector2 TitleSize = new Vector2(1400f, 50f);
    private static readonly Vector2 TitlePosition = new Vector2(0f, 410f);
    private static readonly Vector2 ToggleButtonSize = new Vector2(240f, 44f);
    private static readonly Vector2 TogglePosition = new Vector2(-130f, 350f);
    private static readonly Vector2 ResetPosition = new Vector2(130f, 350f);
    /// <summary>
    /// The scroll viewport spans y -393 to 97 (center -148, half height 245); the fixed header sits
    /// above it and the horizontal scrollbar just below it.
    /// </summary>
    private static readonly Vector2 ViewportSize = new Vector2(1700f, 490f);
    private static readonly Vector2 ViewportPosition = new Vector2(-14f, -148f);
    private static readonly Vector2 ScrollbarSize = new Vector2(18f, 490f);
    /// <summary>
    /// The vertical scrollbar's center is 851 and its half width is 9, so it covers x 842 to 860,
    /// just right of the viewport's right edge at 836 (-14 + 850).
    /// </summary>
    private static readonly Vector2 ScrollbarPosition = new Vector2(851f, -148f);
    private static readonly Vector2 HScrollbarSize = new Vector2(1700f, 18f);
    /// <summary>
    /// The horizontal scrollbar's center is -408 and it is 18 tall, so it covers y -417 to -399,
    /// just under the viewport's bottom edge at -393.
    /// </summary>
    private static readonly Vector2 HScrollbarPosition = new Vector2(-14f, -408f);
    private static readonly Vector2 CloseButtonSize = new Vector2(220f, 64f);
    private static readonly Vector2 ClosePosition = new Vector2(0f, -468f);
    /// <summary>
    /// Center y of the fixed header viewport. With HeaderHeight 206 it spans y 112 to 318, above
    /// the scroll viewport's top at 97.
    /// </summary>
    private const float HeaderY = 215f;
    /// <summary>
    /// One width per column: 0 row-hide button, 1 flow name, 2 "from" role, 3 "to", then eight
    /// question columns of 220 each starting at index 4. The twelve entries must stay in step with
    /// the column index constants and QuestionColumnCount.
    /// </summary>
    private static readonly float[] ColumnWidths = new float[] { 50f, 200f, 240f, 90f, 220f, 220f, 220f, 220f, 220f, 220f, 220f, 220f };

    // Spaltenindizes. Frageindex i steht in Spalte FirstQuestionColumnIndex + i.
    private const int RowHideColumnIndex = 0;
    private const int FlowNameColumnIndex = 1;
    private const int FromColumnIndex = 2;
    private const int ToColumnIndex = 3;
    private const int FirstQuestionColumnIndex = 4;
    /// <summary>
    /// Length of questionColumnHidden. Question index i maps to column 4 + i, so question indices 0
    /// to 7 use the last eight entries of ColumnWidths.
    /// </summary>
    private const int QuestionColumnCount = 8;

    private const float QuestionTextAreaHeight = 180f;
    /// <summary>
    /// Compact row height. In free-text mode rows use RowHeightExpanded (170), which leaves room
    /// for the secondary text block that starts 38 below the row top and is 124 tall, ending at
    /// 162.
    /// </summary>
    private const float RowHeight = 64f;
    private const float RowHeightExpanded = 170f;
    /// <summary>
    /// Used as the height of each question cell's primary text strip.
    /// </summary>
    private const float ColumnToggleStripHeight = 26f;
    /// <summary>
    /// Height of the header strip. The question header text is 168 tall inside it, and the column
    /// hide button sits at y 90, near the top edge at 103.
    /// </summary>
    private const float HeaderHeight = 206f;
    private const float ColumnToggleButtonSize = 20f;
    private const float RowHideButtonSize = 32f;
    private const float HeaderFontSize = 13f;    // Frageindex-Label in der Kopfzeile
    private const float ThumbSize = 48f;
    /// <summary>
    /// Gap between neighbouring visible columns. It is added once per visible column before a given
    /// column and once per pair in the total width.
    /// </summary>
    private const float ColumnGap = 10f;
    /// <summary>
    /// Equals the VerticalLayoutGroup's left and right padding of 20. Row cells get this offset
    /// from the layout; header cells add it by hand because the header content has no layout group.
    /// </summary>
    private const float RowPaddingX = 20f;
    private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.6f);
    private static readonly Color DialogColor = new Color(1f, 1f, 1f, 0.98f);
    private static readonly Color CloseColor = new Color(0.20f, 0.55f, 0.90f);
    private static readonly Color InkColor = new Color(0.13f, 0.15f, 0.19f);
    private static readonly Color RowCompleteColor = new Color(0.82f, 0.93f, 0.84f);
    private static readonly Color RowIncompleteColor = new Color(0.95f, 0.82f, 0.82f);
    private static readonly Color AccentButtonColor = new Color(0.20f, 0.55f, 0.90f);
    private static readonly Color HideButtonColor = new Color(0.55f, 0.58f, 0.63f);
    private static readonly Color ScrollbarTrackColor = new Color(0f, 0f, 0f, 0.08f);
    private static readonly Color ScrollbarHandleColor = new Color(0.6f, 0.6f, 0.6f, 0.9f);
    private static readonly Color SeparatorColor = new Color(0f, 0f, 0f, 0.15f);

    /// <summary>
    /// Lazily created singleton. Show creates it on first use and OnDestroy clears it.
    /// </summary>
    private static ImpactOverviewPrompt instance;

    // Ausgeblendete Spalten und Zeilen sind rein lokaler Zustand.
    private readonly bool[] questionColumnHidden = new bool[QuestionColumnCount];
    /// <summary>
    /// Ids of flows hidden with a row's hide button. Rebuild skips them until ResetVisibility
    /// clears the set, and the set survives Close and Show because the instance is kept.
    /// </summary>
    private readonly HashSet<Guid> hiddenFlowIds = new HashSet<Guid>();
    /// <summary>
    /// Header labels and hide buttons of the question columns. Every Rebuild destroys and refills
    /// them, because hiding a column changes which ones exist.
    /// </summary>
    private readonly List<GameObject> questionHeaderCells = new List<GameObject>();
    /// <summary>
    /// Free-text display mode. ToggleDisplayMode flips it, and BuildRow and ApplyDisplayMode read
    /// it to size rows and show or hide the secondary texts.
    /// </summary>
    private bool showFreeText;
    private float CurrentRowHeight => showFreeText ? RowHeightExpanded : RowHeight;

    /// <summary>
    /// One entry per built row. The per-frame refresh and ApplyDisplayMode use it to update
    /// existing rows without rebuilding them.
    /// </summary>
    private readonly List<RowVisual> rowVisuals = new List<RowVisual>();
    /// <summary>
    /// Localization subscriptions for controls that live as long as the panel; they are removed
    /// only in OnDestroy.
    /// </summary>
    private readonly List<(LocalizedString Source, LocalizedString.ChangeHandler Handler)> bindings = new List<(LocalizedString, LocalizedString.ChangeHandler)>();
    /// <summary>
    /// Subscriptions for texts inside rows or the empty hint. Every Rebuild removes them, so
    /// handlers for destroyed rows do not stay attached.
    /// </summary>
    private readonly List<(LocalizedString Source, LocalizedString.ChangeHandler Handler)> rowBindings = new List<(LocalizedString, LocalizedString.ChangeHandler)>();
    /// <summary>
    /// Full-screen overlay root. Its active state is the visible state that Show, Close and the Tab
    /// key work on.
    /// </summary>
    private GameObject panel;
    /// <summary>
    /// ScrollRect content. Rebuild empties and refills it, and its VerticalLayoutGroup stacks the
    /// rows.
    /// </summary>
    private RectTransform content;
    // Fester Header ausserhalb des Scroll-Viewports; x wird per SyncHeaderScroll nachgezogen.
    private RectTransform headerContent;
    /// <summary>
    /// Kept so Rebuild can reset the scroll position and BuildScrollbar can attach the scrollbars.
    /// </summary>
    private ScrollRect scrollRect;
    /// <summary>
    /// Label of the display-mode button, rewritten by RefreshToggleLabel.
    /// </summary>
    private TextMeshProUGUI toggleButtonLabel;

    // Tab blendet ein offenes Panel aus und stellt nur ein per Tab ausgeblendetes Panel wieder her.
    private bool hiddenByTab;

    /// <summary>
    /// Creates the canvas on the first call, then rebuilds from current data on every call, so
    /// reopening picks up changed flows, answers and questions. It also clears hiddenByTab, so a
    /// later Tab hides the panel instead of restoring it.
    /// </summary>
    public static void Show()
    {
        if (instance == null)
        {
            instance = CreateInstance();
        }

        instance.hiddenByTab = false;
        instance.Rebuild();
        instance.panel.SetActive(true);
    }

    /// <summary>
    /// Hides the panel without destroying it, so hidden rows and columns and the display mode are
    /// kept for the next Show. Clearing hiddenByTab stops Tab from reopening a panel closed this
    /// way.
    /// </summary>
    public static void Close()
    {
        if (instance == null || instance.panel == null) return;

        instance.panel.SetActive(false);
        instance.hiddenByTab = false;
    }

    /// <summary>
    /// Runs while the panel is inactive too, because this component sits on the canvas root and not
    /// on the panel. That is what lets Tab bring the panel back.
    /// </summary>
    private void Update()
    {
        if (panel == null) return;

        // Tab switches between two states: an active panel is hidden and marked, and a panel
        // hidden by Tab is shown again. A panel hidden by Close, or never shown, stays hidden.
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

        // Only refreshes while the panel is visible, so the question data is not reloaded every
        // frame when it is hidden.
        if (!panel.activeInHierarchy) return;
        RefreshRowCompleteness();
    }

    /// <summary>
    /// Runs every frame while the panel is visible. It reloads the question data and rewrites each
    /// cell's texts from the manager's stored answers. When a row's completeness differs from
    /// wasComplete, it recolors the row and moves the click target between the row background and
    /// the per-cell overlays. Texts are rewritten every frame, but colors and raycast flags change
    /// only on a transition.
    /// </summary>
    private void RefreshRowCompleteness()
    {
        // With no rows (no incoming flows, or all hidden) there is nothing to refresh, so the data
        // load is skipped.
        if (rowVisuals.Count == 0) return;
        var data = ImpactQuestionData.Load();
        foreach (var visual in rowVisuals)
        {
            foreach (var cell in visual.questionCells)
            {
                if (cell.primaryText != null)
                {
                    cell.primaryText.text = GetPrimaryCellText(data, cell.questionIndex, visual.flowId);
                }

                if (cell.secondaryText != null)
                {
                    cell.secondaryText.text = GetSecondaryCellText(visual.flowId, cell.questionIndex);
                }
            }

            var complete = data.IsComplete(visual.flowId);
            // Example: a row built incomplete turns green once it becomes complete. Its background
            // stops taking raycasts and its cell overlays start, so a click then opens one
            // question instead of the whole flow.
            if (complete != visual.wasComplete)
            {
                visual.wasComplete = complete;
                if (visual.background != null)
                {
                    visual.background.color = complete ? RowCompleteColor : RowIncompleteColor;
                    visual.background.raycastTarget = !complete;
                }

                foreach (var cell in visual.questionCells)
                {
                    if (cell.clickOverlay != null)
                    {
                        cell.clickOverlay.raycastTarget = complete;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The steps run in order. Old rows and header cells are removed and row bindings released,
    /// then the content and header widths are recomputed from the visible columns. Header cells and
    /// rows are recreated, then the layout is forced and the scroll position reset. Show and every
    /// hide or reset action call this.
    /// </summary>
    private void Rebuild()
    {
        // Runs backwards because detaching a child shifts the indices of the children after it.
        for (var i = content.childCount - 1; i >= 0; i--)
        {
            var child = content.GetChild(i);
            // sofort aus dem Layout loesen, Destroy greift erst am Frame-Ende
            child.SetParent(null, false);
            Destroy(child.gameObject);
        }

        // Drops the old rows' localization handlers before rows and hints are recreated with new
        // ones.
        ClearRowBindings();
        rowVisuals.Clear();

        foreach (var cell in questionHeaderCells)
        {
            if (cell != null)
            {
                Destroy(cell);
            }
        }
        questionHeaderCells.Clear();

        // The width depends on which question columns are hidden. With all columns visible it is
        // 2490; with one question column hidden it is 2260.
        var contentWidth = GetContentWidth();
        content.sizeDelta = new Vector2(contentWidth, content.sizeDelta.y);
        headerContent.sizeDelta = new Vector2(contentWidth, HeaderHeight);

        // Kopfzeile je nicht ausgeblendeter Frage: voller Fragetext + eigener Hide-Button
        var questions = ImpactQuestionData.Load();
        // One header label and one hide button per visible question. Hidden questions take no
        // width because GetColumnX skips their columns.
        for (var i = 0; i < questions.Count; i++)
        {
            if (IsQuestionColumnHidden(i)) continue;
            var columnIndex = FirstQuestionColumnIndex + i;
            var questionLabel = CreateQuestionHeaderText(headerContent, columnIndex, questions[i].Body);
            questionHeaderCells.Add(questionLabel.gameObject);
            questionHeaderCells.Add(BuildColumnHideButton(headerContent, columnIndex, i));
        }

        var youRoleId = RENRIRENManager.Instance?.YouRoleId ?? Guid.Empty;
        // Keeps only incoming flows, whose target role is the local role. If the manager, map or
        // flow list is missing, the list is empty and the "empty" hint is shown.
        var flows = RENRIRENManager.Instance?.CurrentMap?.Flows?.Where(f => f.ToRoleId == youRoleId).ToList() ?? new List<Flow>();
        if (flows.Count == 0)
        {
            BuildEmptyHint("impact_overview_empty");
        }
        else
        {
            var rowCount = 0;
            foreach (var flow in flows)
            {
                // Hidden flows still count as existing. If every flow is hidden or has no
                // resolvable source role, rowCount stays 0 and the "all hidden" hint is shown
                // instead.
                if (hiddenFlowIds.Contains(flow.Id)) continue;
                // A flow whose source role id matches no role in the map is logged and skipped,
                // not shown.
                var fromRole = RENRIRENManager.Instance?.CurrentMap?.Roles?.FirstOrDefault(r => r.Id == flow.FromRoleId);
                if (fromRole == null)
                {
                    Debug.LogWarning($"[ImpactOverviewPrompt] Wertfluss {flow.Id} ohne auflösbare 'Von'-Rolle übersprungen.");
                    continue;
                }

                BuildRow(flow, fromRole, questions);
                rowCount++;
            }

            if (rowCount == 0)
            {
                BuildEmptyHint("impact_overview_all_hidden");
            }
        }

        // Forces layout now so the ContentSizeFitter sets the content height before the scroll
        // position is set in the same frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        if (scrollRect != null)
        {
            // Jumps to the top-left after each rebuild; a vertical value of 1 is the top and a
            // horizontal value of 0 is the left edge.
            scrollRect.verticalNormalizedPosition = 1f;
            scrollRect.horizontalNormalizedPosition = 0f;
        }

        // The header must follow the content's reset x position.
        SyncHeaderScroll();
    }

    /// <summary>
    /// Adds one centered, wrapped, italic text row to the content. It is localized through a row
    /// binding, so the next Rebuild releases its subscription together with the rows'.
    /// </summary>
    private void BuildEmptyHint(string key)
    {
        var go = new GameObject("EmptyHint", typeof(RectTransform));
        go.transform.SetParent(content, false);
        var le = go.AddComponent<LayoutElement>();
        le.minHeight = RowHeight;
        le.preferredHeight = RowHeight;
        var text = go.AddComponent<TextMeshProUGUI>();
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
    /// Builds one row: a background colored by completeness, a row-wide click relay that opens the
    /// flow's input, a hide button, the flow name, the source role and a fixed "you" label. For
    /// each visible question it adds a primary text, a secondary text and a transparent click
    /// overlay, and records the row's visuals for refresh and mode switching.
    /// </summary>
    private void BuildRow(Flow flow, Role fromRole, ImpactQuestionData data)
    {
        var complete = data.IsComplete(flow.Id);
        // Copied to a local so each click lambda captures this row's id.
        var flowId = flow.Id;
        var row = CreateRowContainer("Row", content, CurrentRowHeight);
        var bg = row.gameObject.AddComponent<Image>();
        bg.color = complete ? RowCompleteColor : RowIncompleteColor;
        // Unvollstaendige Zeile: die Zeilenflaeche ist Klickziel; vollstaendige Zeile: die Zellen-Overlays.
        bg.raycastTarget = !complete;

        var rowClick = row.gameObject.AddComponent<RowClickRelay>();
        // Passing null as the question opens the input for the flow as a whole; cell overlays pass
        // a specific question index.
        rowClick.onLeftClick = () => ImpactFlowPrompt.Show(flowId, null);

        // Zeilen einzeln ausblendbar
        BuildRowHideButton(row, flowId);

        // Spalte 1: Name des Wertflusses
        var labelText = CreateCellText(row, FlowNameColumnIndex, InkColor);
        labelText.fontStyle = FontStyles.Bold;
        labelText.text = flow.Label ?? string.Empty;

        // Spalte 2: Thumbnail der Rolle "Von" + daneben Name und Beschreibung, gestapelt
        BuildFromCell(row, fromRole);

        // Spalte 3: fest "Du" -- der Wertfluss ist per Definition eingehend.
        var toText = CreateCellText(row, ToColumnIndex, InkColor);
        BindRowLocalized(toText, "you");

        var visual = new RowVisual { flowId = flowId, background = bg, wasComplete = complete };

        // Loops over all questions in the data but makes cells only for visible columns.
        // questionCells therefore holds only visible cells, each carrying its own questionIndex.
        for (var i = 0; i < data.Count; i++)
        {
            if (IsQuestionColumnHidden(i)) continue;
            var columnIndex = FirstQuestionColumnIndex + i;
            // A fresh copy per iteration, because a lambda capturing a for-loop variable would see
            // its final value.
            var questionIndex = i;
            var cell = new QuestionCellVisual { questionIndex = i };
            cell.primaryText = CreateQuestionPrimaryText(row, columnIndex);
            cell.primaryText.text = GetPrimaryCellText(data, i, flowId);
            cell.secondaryText = CreateQuestionSecondaryText(row, columnIndex);
            cell.secondaryText.text = GetSecondaryCellText(flowId, i);
            // The secondary text is created in both modes and only toggled, so switching modes
            // needs no rebuild.
            cell.secondaryText.gameObject.SetActive(showFreeText);
            cell.clickOverlay = BuildCellClickOverlay(row, columnIndex, CurrentRowHeight, complete, () => ImpactFlowPrompt.Show(flowId, questionIndex));
            visual.questionCells.Add(cell);
        }

        rowVisuals.Add(visual);
    }

    /// <summary>
    /// For a rating question, the stored rating string is parsed as an option index and shown as
    /// that option's label. For example, "2" with five options shows Options[2], while "7", "-1" or
    /// a non-numeric value shows nothing. Other questions show the stored free text, or nothing if
    /// the manager is missing.
    /// </summary>
    private static string GetPrimaryCellText(ImpactQuestionData data, int questionIndex, Guid flowId)
    {
        var question = data[questionIndex];
        if (question.RequiresRating)
        {
            return int.TryParse(RENRIRENManager.Instance?.GetImpactRating(flowId, questionIndex), out var choice)
                && question.Options != null
                && choice >= 0 && choice < question.Options.Length
                ? question.Options[choice]
                : string.Empty;
        }

        return RENRIRENManager.Instance?.GetImpactText(flowId, questionIndex) ?? string.Empty;
    }

    /// <summary>
    /// Always the stored free text for the flow and question. For non-rating questions this is the
    /// same as the primary text.
    /// </summary>
    private static string GetSecondaryCellText(Guid flowId, int questionIndex)
    {
        return RENRIRENManager.Instance?.GetImpactText(flowId, questionIndex) ?? string.Empty;
    }

    /// <summary>
    /// Flips the mode, updates the button label, then resizes the existing rows in place without
    /// rebuilding.
    /// </summary>
    private void ToggleDisplayMode()
    {
        showFreeText = !showFreeText;
        RefreshToggleLabel();
        ApplyDisplayMode();
    }

    /// <summary>
    /// Finds each row's LayoutElement through its background image, which sits on the same row
    /// object. It sets the new height there and on every cell overlay, toggles the secondary texts,
    /// then forces layout so the content height follows at once.
    /// </summary>
    private void ApplyDisplayMode()
    {
        var rowHeight = CurrentRowHeight;
        foreach (var visual in rowVisuals)
        {
            var le = visual.background != null ? visual.background.GetComponent<LayoutElement>() : null;
            if (le != null)
            {
                le.minHeight = rowHeight;
                le.preferredHeight = rowHeight;
            }

            foreach (var cell in visual.questionCells)
            {
                if (cell.secondaryText != null)
                {
                    cell.secondaryText.gameObject.SetActive(showFreeText);
                }

                if (cell.clickOverlay != null)
                {
                    var overlayRect = (RectTransform)cell.clickOverlay.transform;
                    overlayRect.sizeDelta = new Vector2(overlayRect.sizeDelta.x, rowHeight);
                }
            }
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
    }

    /// <summary>
    /// The label names what a click will do: "hide" while free text is shown, "show" otherwise.
    /// Both strings come from the localization handlers in BindToggleLabels.
    /// </summary>
    private void RefreshToggleLabel()
    {
        if (toggleButtonLabel == null) return;
        toggleButtonLabel.text = showFreeText ? hideTextLabel : showTextLabel;
    }

    /// <summary>
    /// Places the thumbnail at the column's left edge plus 4, and the name and description to its
    /// right, 11 above and 11 below the row center. Label x is the column left plus 60, and label
    /// width is 240 - 48 - 16 = 176. The name prefers the collab's name and falls back to the role
    /// name when no collab is returned.
    /// </summary>
    private void BuildFromCell(RectTransform rowRect, Role fromRole)
    {
        var columnLeft = GetColumnX(FromColumnIndex);
        var collab = MapController.Instance?.GetCollab(fromRole.CollabId);
        var thumb = new GameObject("Thumb", typeof(RectTransform));
        var thumbRect = (RectTransform)thumb.transform;
        thumbRect.SetParent(rowRect, false);
        thumbRect.anchorMin = new Vector2(0f, 0.5f);
        thumbRect.anchorMax = new Vector2(0f, 0.5f);
        thumbRect.pivot = new Vector2(0f, 0.5f);
        thumbRect.anchoredPosition = new Vector2(columnLeft + 4f, 0f);
        thumbRect.sizeDelta = new Vector2(ThumbSize, ThumbSize);
        var thumbImage = thumb.AddComponent<RawImage>();
        thumbImage.raycastTarget = false;
        RawImageUtil.SetTexture(thumbImage, CollabPreviewStudio.GetOrCreate(collab));

        var labelX = columnLeft + ThumbSize + 12f;
        var labelWidth = ColumnWidths[FromColumnIndex] - ThumbSize - 16f;
        var nameText = CreateStackedCellText(rowRect, labelX, 11f, labelWidth, InkColor);
        nameText.fontStyle = FontStyles.Bold;
        nameText.text = collab != null ? collab.Name : fromRole.Name;

        // The description uses the map controller's role text color when a controller exists.
        var descriptionColor = MapController.Instance != null ? MapController.Instance.RoleTextColor : InkColor;
        var descriptionText = CreateStackedCellText(rowRect, labelX, -11f, labelWidth, descriptionColor);
        descriptionText.fontStyle = FontStyles.Italic;
        descriptionText.text = fromRole.Description ?? string.Empty;
    }

    // Transparentes Klickziel ueber einer Fragezelle; oeffnet die Eingabe zu genau dieser Frage.
    private Image BuildCellClickOverlay(RectTransform rowRect, int columnIndex, float height, bool raycastActive, Action onClick)
    {
        var columnLeft = GetColumnX(columnIndex);
        var columnWidth = ColumnWidths[columnIndex];
        var go = new GameObject($"Click{columnIndex}", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(rowRect, false);
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = new Vector2(columnLeft, 0f);
        rect.sizeDelta = new Vector2(columnWidth, height);
        var image = go.AddComponent<Image>();
        image.color = Color.clear;
        image.raycastTarget = raycastActive;
        var relay = go.AddComponent<RowClickRelay>();
        relay.onLeftClick = onClick;
        return image;
    }

    /// <summary>
    /// Columns outside 4 to 11 (hide, name, from, to) are always visible; a question column is
    /// visible unless its hidden flag is set.
    /// </summary>
    private bool IsColumnVisible(int columnIndex)
    {
        const int firstColumnAfterQuestions = FirstQuestionColumnIndex + QuestionColumnCount;

        if (columnIndex < FirstQuestionColumnIndex || columnIndex >= firstColumnAfterQuestions)
        {
            return true;
        }

        return !questionColumnHidden[columnIndex - FirstQuestionColumnIndex];
    }

    private bool IsQuestionColumnHidden(int questionIndex)
    {
        return questionColumnHidden[questionIndex];
    }

    /// <summary>
    /// Left edge of a column inside a row, without RowPaddingX: the widths plus gaps of the visible
    /// columns before it. For column 4 with everything visible that is 50 + 200 + 240 + 90 + 4 * 10
    /// = 620. If column 4 is hidden, column 5 also gets 620 and takes its place.
    /// </summary>
    private float GetColumnX(int columnIndex)
    {
        var x = 0f;
        for (var i = 0; i < columnIndex; i++)
        {
            if (!IsColumnVisible(i)) continue;
            x += ColumnWidths[i] + ColumnGap;
        }
        return x;
    }

    /// <summary>
    /// Sums the visible widths, one gap between each neighbouring pair and padding on both sides.
    /// With everything visible that is 2340 + 11 * 10 + 40 = 2490.
    /// </summary>
    private float GetContentWidth()
    {
        var total = 0f;
        var visibleCount = 0;
        for (var i = 0; i < ColumnWidths.Length; i++)
        {
            if (!IsColumnVisible(i)) continue;
            total += ColumnWidths[i];
            visibleCount++;
        }

        var gaps = visibleCount > 0 ? (visibleCount - 1) * ColumnGap : 0f;
        return total + gaps + RowPaddingX * 2f;
    }

    /// <summary>
    /// Adds a small "^" button at the top-right of a question's header cell. A click marks that
    /// question hidden and rebuilds, which drops its header, its row cells and its width. For
    /// column 4 with everything visible: columnLeft is 640, x is 836, and the button is centered at
    /// 846, y 90.
    /// </summary>
    private GameObject BuildColumnHideButton(RectTransform parent, int columnIndex, int questionIndex)
    {
        var columnLeft = GetColumnX(columnIndex) + RowPaddingX;
        var columnWidth = ColumnWidths[columnIndex];
        var x = columnLeft + columnWidth - RowPaddingX - 4f;
        var y = 90f;
        var go = new GameObject($"HideColumn{columnIndex}", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(x + ColumnGap, y);
        rect.sizeDelta = new Vector2(ColumnToggleButtonSize, ColumnToggleButtonSize);

        var image = go.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = HideButtonColor;
        var button = go.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(() =>
        {
            // The question index, not the column index, is stored, matching how
            // IsQuestionColumnHidden is queried.
            questionColumnHidden[questionIndex] = true;
            Rebuild();
        });

        var arrow = CreateText("Arrow", rect, Vector2.zero, Vector2.zero, HeaderFontSize, Color.white);
        StretchToParent((RectTransform)arrow.transform);
        arrow.alignment = TextAlignmentOptions.Center;
        arrow.text = "^";
        return go;
    }

    // Zeile einzeln ausblenden (lokaler Zustand).
    private void BuildRowHideButton(RectTransform rowRect, Guid flowId)
    {
        var columnLeft = GetColumnX(RowHideColumnIndex);
        var columnWidth = ColumnWidths[RowHideColumnIndex];
        var go = new GameObject("HideRow", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(rowRect, false);
        // X mittig in der Spalte
        var x = columnLeft + columnWidth / 2f;
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(x, 0f);
        rect.sizeDelta = new Vector2(RowHideButtonSize, RowHideButtonSize);

        var image = go.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = HideButtonColor;
        var button = go.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(() =>
        {
            hiddenFlowIds.Add(flowId);
            Rebuild();
        });

        var arrow = CreateText("Arrow", rect, Vector2.zero, Vector2.zero, 16f, Color.white);
        StretchToParent((RectTransform)arrow.transform);
        arrow.alignment = TextAlignmentOptions.Center;
        arrow.text = "<";
    }

    /// <summary>
    /// Clears both hidden sets and rebuilds. The display mode is left as it is.
    /// </summary>
    private void ResetVisibility()
    {
        Array.Clear(questionColumnHidden, 0, questionColumnHidden.Length);
        hiddenFlowIds.Clear();
        Rebuild();
    }

    /// <summary>
    /// Single-line, centered text across one column's width at the compact row height, anchored to
    /// the row's vertical center. In expanded rows it therefore stays centered. Raycasts are off so
    /// clicks reach the row or overlay behind it.
    /// </summary>
    private TextMeshProUGUI CreateCellText(RectTransform rowRect, int columnIndex, Color color)
    {
        var columnLeft = GetColumnX(columnIndex);
        var columnWidth = ColumnWidths[columnIndex];
        var go = new GameObject($"Cell{columnIndex}", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(rowRect, false);
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = new Vector2(columnLeft, 0f);
        rect.sizeDelta = new Vector2(columnWidth, RowHeight);
        var text = go.AddComponent<TextMeshProUGUI>();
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
    /// Anchored to the row's top, 8 below it and 26 tall, so it stays at the top when rows grow in
    /// free-text mode.
    /// </summary>
    private TextMeshProUGUI CreateQuestionPrimaryText(RectTransform rowRect, int columnIndex)
    {
        var columnLeft = GetColumnX(columnIndex);
        var columnWidth = ColumnWidths[columnIndex];
        var go = new GameObject($"Rating{columnIndex}", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(rowRect, false);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(columnLeft, -8f);
        rect.sizeDelta = new Vector2(columnWidth, ColumnToggleStripHeight);
        var text = go.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = 20f;
        text.color = InkColor;
        text.alignment = TextAlignmentOptions.Top;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Inset 6 on each side, starting 38 below the row top and 124 tall. It wraps and cuts off
    /// overflow, and is only active in free-text mode.
    /// </summary>
    private TextMeshProUGUI CreateQuestionSecondaryText(RectTransform rowRect, int columnIndex)
    {
        var columnLeft = GetColumnX(columnIndex);
        var columnWidth = ColumnWidths[columnIndex];
        var go = new GameObject($"Text{columnIndex}", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(rowRect, false);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(columnLeft + 6f, -38f);
        rect.sizeDelta = new Vector2(columnWidth - 12f, 124f);
        var text = go.AddComponent<TextMeshProUGUI>();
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

    /// <summary>
    /// A 22-tall single-line label placed by explicit x and y from the row's left-center. It is
    /// used for the two stacked lines of the "from" cell.
    /// </summary>
    private TextMeshProUGUI CreateStackedCellText(RectTransform rowRect, float x, float y, float width, Color color)
    {
        var go = new GameObject("Label", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(rowRect, false);
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, 22f);
        var text = go.AddComponent<TextMeshProUGUI>();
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
    /// The LayoutElement's min and preferred heights drive the VerticalLayoutGroup;
    /// ApplyDisplayMode later changes the same element.
    /// </summary>
    private static RectTransform CreateRowContainer(string name, RectTransform parent, float height)
    {
        var row = new GameObject(name, typeof(RectTransform));
        row.transform.SetParent(parent, false);
        var le = row.AddComponent<LayoutElement>();
        le.minHeight = height;
        le.preferredHeight = height;
        return (RectTransform)row.transform;
    }

    /// <summary>
    /// Header label for a fixed column. It adds RowPaddingX because the header content has no
    /// layout padding, which keeps it aligned with the row cells below.
    /// </summary>
    private TextMeshProUGUI CreateHeaderCellText(RectTransform parent, int columnIndex, Color color)
    {
        var columnLeft = GetColumnX(columnIndex);
        var columnWidth = ColumnWidths[columnIndex];
        var go = new GameObject($"HeaderCell{columnIndex}", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = new Vector2(columnLeft + RowPaddingX, 0f);
        rect.sizeDelta = new Vector2(columnWidth, HeaderHeight);
        var text = go.AddComponent<TextMeshProUGUI>();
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
    /// Shows the full question body, wrapped and cut off in a 168-tall box that is inset by 6 and
    /// shifted 13 below the header center. This leaves the top of the header for the hide button.
    /// </summary>
    private TextMeshProUGUI CreateQuestionHeaderText(RectTransform parent, int columnIndex, string questionBody)
    {
        var columnLeft = GetColumnX(columnIndex);
        var columnWidth = ColumnWidths[columnIndex];
        var go = new GameObject($"HeaderCell{columnIndex}", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = new Vector2(columnLeft + RowPaddingX + 6f, -13f);
        rect.sizeDelta = new Vector2(columnWidth - 12f, 168f);
        var text = go.AddComponent<TextMeshProUGUI>();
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
    /// Creates a separate screen-overlay canvas with sorting order 90 and a scaler weighting width
    /// and height equally. This component goes on the canvas root, so Update keeps running while
    /// the panel is hidden. Build leaves the panel inactive.
    /// </summary>
    private static ImpactOverviewPrompt CreateInstance()
    {
        var go = new GameObject("ImpactOverviewPromptCanvas", typeof(RectTransform));
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 90;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        go.AddComponent<GraphicRaycaster>();

        var prompt = go.AddComponent<ImpactOverviewPrompt>();
        prompt.Build();
        return prompt;
    }

    /// <summary>
    /// Builds everything once. The panel's full-screen tinted image takes raycasts, so it blocks
    /// clicks to the UI behind it. The header row is built after the scroll view, so it is later in
    /// sibling order.
    /// </summary>
    private void Build()
    {
        panel = new GameObject("Panel", typeof(RectTransform));
        var panelRect = (RectTransform)panel.transform;
        panelRect.SetParent(transform, false);
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.sizeDelta = Vector2.zero;
        panel.AddComponent<Image>().color = OverlayColor;

        var dialogRect = CreateRect("Dialog", panelRect, Vector2.zero, DialogSize);
        var dialogImage = dialogRect.gameObject.AddComponent<Image>();
        dialogImage.sprite = UISprites.RoundedRect;
        dialogImage.type = Image.Type.Sliced;
        dialogImage.color = DialogColor;

        var title = CreateText("Title", dialogRect, TitlePosition, TitleSize, 30f, Color.black);
        title.fontStyle = FontStyles.Bold;
        title.alignment = TextAlignmentOptions.Center;
        BindLocalized(title, "impact_overview_title");

        BuildToggleButton(dialogRect);
        BuildResetButton(dialogRect);
        BuildScrollView(dialogRect);
        BuildHeaderRow(dialogRect);

        var closeButton = BuildButton(dialogRect, "CloseButton", ClosePosition, CloseColor, Color.white, "close");
        closeButton.onClick.AddListener(Close);

        // Starts hidden; Show activates it after its first Rebuild.
        panel.SetActive(false);
    }

    /// <summary>
    /// The label's strings arrive through BindToggleLabels. The RefreshToggleLabel call right after
    /// applies whatever text is already known.
    /// </summary>
    private void BuildToggleButton(RectTransform dialog)
    {
        var toggleRect = CreateRect("ToggleButton", dialog, TogglePosition, ToggleButtonSize);
        var toggleImage = toggleRect.gameObject.AddComponent<Image>();
        toggleImage.sprite = UISprites.RoundedRect;
        toggleImage.type = Image.Type.Sliced;
        toggleImage.color = AccentButtonColor;
        var toggleButton = toggleRect.gameObject.AddComponent<Button>();
        toggleButton.targetGraphic = toggleImage;
        toggleButton.onClick.AddListener(ToggleDisplayMode);

        toggleButtonLabel = CreateText("Label", toggleRect, Vector2.zero, Vector2.zero, 18f, Color.white);
        StretchToParent((RectTransform)toggleButtonLabel.transform);
        toggleButtonLabel.alignment = TextAlignmentOptions.Center;

        BindToggleLabels();
        RefreshToggleLabel();
    }

    // Alle ausgeblendeten Zeilen und Spalten wieder einblenden.
    private void BuildResetButton(RectTransform dialog)
    {
        // Same size as the toggle button, placed at the mirrored x position of +130.
        var resetRect = CreateRect("ResetButton", dialog, ResetPosition, ToggleButtonSize);
        var resetImage = resetRect.gameObject.AddComponent<Image>();
        resetImage.sprite = UISprites.RoundedRect;
        resetImage.type = Image.Type.Sliced;
        resetImage.color = AccentButtonColor;
        var resetButton = resetRect.gameObject.AddComponent<Button>();
        resetButton.targetGraphic = resetImage;
        resetButton.onClick.AddListener(ResetVisibility);

        var label = CreateText("Label", resetRect, Vector2.zero, Vector2.zero, 18f, Color.white);
        StretchToParent((RectTransform)label.transform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, "impact_overview_reset");
    }

    // Fester Header, separat vom ScrollRect.
    private void BuildHeaderRow(RectTransform dialog)
    {
        // Uses the scroll viewport's x and width so the header columns line up with the rows.
        // RectMask2D clips the header content as it shifts sideways.
        var headerViewport = CreateRect("HeaderViewport", dialog, new Vector2(ViewportPosition.x, HeaderY), new Vector2(ViewportSize.x, HeaderHeight));
        headerViewport.gameObject.AddComponent<RectMask2D>();

        var headerGo = new GameObject("HeaderContent", typeof(RectTransform));
        headerContent = headerGo.GetComponent<RectTransform>();
        headerContent.SetParent(headerViewport, false);
        // A left-center anchor and pivot make anchoredPosition.x a pure horizontal offset, which
        // SyncHeaderScroll copies from the content.
        headerContent.anchorMin = new Vector2(0f, 0.5f);
        headerContent.anchorMax = new Vector2(0f, 0.5f);
        headerContent.pivot = new Vector2(0f, 0.5f);
        headerContent.anchoredPosition = Vector2.zero;
        headerContent.sizeDelta = new Vector2(GetContentWidth(), HeaderHeight);

        var nameHeader = CreateHeaderCellText(headerContent, FlowNameColumnIndex, InkColor);
        nameHeader.fontStyle = FontStyles.Bold;
        BindLocalized(nameHeader, "impact_overview_flow_name");
        var fromHeader = CreateHeaderCellText(headerContent, FromColumnIndex, InkColor);
        fromHeader.fontStyle = FontStyles.Bold;
        BindLocalized(fromHeader, "impact_overview_from");
        var toHeader = CreateHeaderCellText(headerContent, ToColumnIndex, InkColor);
        toHeader.fontStyle = FontStyles.Bold;
        BindLocalized(toHeader, "impact_overview_to");

        // Trennlinie unter der Kopfzeile
        var separatorGo = new GameObject("HeaderSeparator", typeof(RectTransform));
        var separatorRect = (RectTransform)separatorGo.transform;
        separatorRect.SetParent(dialog, false);
        separatorRect.anchorMin = new Vector2(0.5f, 0.5f);
        separatorRect.anchorMax = new Vector2(0.5f, 0.5f);
        separatorRect.pivot = new Vector2(0.5f, 0.5f);
        // 107 below the header center is y 108. The header's bottom edge is at 112 and the
        // viewport's top at 97, so the line sits in that gap.
        separatorRect.anchoredPosition = new Vector2(ViewportPosition.x, HeaderY - 107f);
        separatorRect.sizeDelta = new Vector2(ViewportSize.x, 1f);
        var separatorImage = separatorGo.AddComponent<Image>();
        separatorImage.color = SeparatorColor;
        separatorImage.raycastTarget = false;
    }

    /// <summary>
    /// The content is anchored top-left. Its height comes from the layout's preferred size through
    /// the ContentSizeFitter, and its width is set explicitly because horizontal fit is
    /// unconstrained. The scrollbars are built last because they assign themselves into scrollRect.
    /// </summary>
    private void BuildScrollView(RectTransform dialog)
    {
        var viewportRect = CreateRect("Viewport", dialog, ViewportPosition, ViewportSize);
        viewportRect.gameObject.AddComponent<RectMask2D>();
        var viewportImage = viewportRect.gameObject.AddComponent<Image>();
        viewportImage.color = new Color(0f, 0f, 0f, 0f);
        // A clear image that takes raycasts, so dragging and the scroll wheel also work over empty
        // parts of the viewport.
        viewportImage.raycastTarget = true;

        var contentGo = new GameObject("Content", typeof(RectTransform));
        content = contentGo.GetComponent<RectTransform>();
        content.SetParent(viewportRect, false);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(0f, 1f);
        content.pivot = new Vector2(0f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = new Vector2(GetContentWidth(), 0f);

        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        // The left padding of 20 matches RowPaddingX, which the header cells add by hand.
        layout.padding = new RectOffset(20, 20, 10, 10);
        layout.spacing = 6f;
        layout.childAlignment = TextAnchor.UpperLeft;
        // Controlling and expanding width gives every row the full content width minus padding.
        // Heights come from each row's LayoutElement.
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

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

        // Every scroll change moves the header with the content.
        scrollRect.onValueChanged.AddListener(_ => SyncHeaderScroll());

        BuildScrollbar(dialog);
        BuildHorizontalScrollbar(dialog);
    }

    // Header horizontal mit dem gescrollten Inhalt mitfuehren.
    private void SyncHeaderScroll()
    {
        if (headerContent == null || content == null) return;
        headerContent.anchoredPosition = new Vector2(content.anchoredPosition.x, headerContent.anchoredPosition.y);
    }

    /// <summary>
    /// The handle stretches across the track, and the Scrollbar component resizes it from the
    /// content to viewport ratio. BottomToTop matches a vertical normalized position of 1 meaning
    /// the top.
    /// </summary>
    private void BuildScrollbar(RectTransform dialog)
    {
        var scrollbarRect = CreateRect("Scrollbar", dialog, ScrollbarPosition, ScrollbarSize);
        var trackImage = scrollbarRect.gameObject.AddComponent<Image>();
        trackImage.sprite = UISprites.RoundedRect;
        trackImage.type = Image.Type.Sliced;
        trackImage.color = ScrollbarTrackColor;

        var handleGo = new GameObject("Handle", typeof(RectTransform));
        var handleRect = (RectTransform)handleGo.transform;
        handleRect.SetParent(scrollbarRect, false);
        handleRect.anchorMin = Vector2.zero;
        handleRect.anchorMax = Vector2.one;
        handleRect.offsetMin = Vector2.zero;
        handleRect.offsetMax = Vector2.zero;
        var handleImage = handleGo.AddComponent<Image>();
        handleImage.sprite = UISprites.RoundedRect;
        handleImage.type = Image.Type.Sliced;
        handleImage.color = ScrollbarHandleColor;

        var scrollbar = scrollbarRect.gameObject.AddComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.handleRect = handleRect;
        scrollbar.targetGraphic = handleImage;

        scrollRect.verticalScrollbar = scrollbar;
        scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }

    /// <summary>
    /// Horizontal counterpart. LeftToRight puts 0 at the left, matching the reset in Rebuild.
    /// </summary>
    private void BuildHorizontalScrollbar(RectTransform dialog)
    {
        var scrollbarRect = CreateRect("HScrollbar", dialog, HScrollbarPosition, HScrollbarSize);
        var trackImage = scrollbarRect.gameObject.AddComponent<Image>();
        trackImage.sprite = UISprites.RoundedRect;
        trackImage.type = Image.Type.Sliced;
        trackImage.color = ScrollbarTrackColor;

        var handleGo = new GameObject("Handle", typeof(RectTransform));
        var handleRect = (RectTransform)handleGo.transform;
        handleRect.SetParent(scrollbarRect, false);
        handleRect.anchorMin = Vector2.zero;
        handleRect.anchorMax = Vector2.one;
        handleRect.offsetMin = Vector2.zero;
        handleRect.offsetMax = Vector2.zero;
        var handleImage = handleGo.AddComponent<Image>();
        handleImage.sprite = UISprites.RoundedRect;
        handleImage.type = Image.Type.Sliced;
        handleImage.color = ScrollbarHandleColor;

        var scrollbar = scrollbarRect.gameObject.AddComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.LeftToRight;
        scrollbar.handleRect = handleRect;
        scrollbar.targetGraphic = handleImage;

        scrollRect.horizontalScrollbar = scrollbar;
        scrollRect.horizontalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }

    /// <summary>
    /// Button with the close button's size and a localized label. The caller adds the click
    /// listener.
    /// </summary>
    private Button BuildButton(RectTransform dialog, string name, Vector2 position, Color color, Color labelColor, string labelKey)
    {
        var buttonRect = CreateRect(name, dialog, position, CloseButtonSize);
        var buttonImage = buttonRect.gameObject.AddComponent<Image>();
        buttonImage.sprite = UISprites.RoundedRect;
        buttonImage.type = Image.Type.Sliced;
        buttonImage.color = color;
        var button = buttonRect.gameObject.AddComponent<Button>();
        button.targetGraphic = buttonImage;

        var label = CreateText("Label", buttonRect, Vector2.zero, Vector2.zero, 26f, labelColor);
        StretchToParent((RectTransform)label.transform);
        label.alignment = TextAlignmentOptions.Center;
        BindLocalized(label, labelKey);
        return button;
    }

    /// <summary>
    /// Anchor and pivot are centered, so the given position is relative to the parent's center.
    /// </summary>
    private static RectTransform CreateRect(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;
        return rect;
    }

    /// <summary>
    /// Single-line text that ignores raycasts, on a centered rect. Callers set alignment and may
    /// stretch it to its parent.
    /// </summary>
    private TextMeshProUGUI CreateText(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size, float fontSize, Color color)
    {
        var text = CreateRect(name, parent, anchoredPosition, size).gameObject.AddComponent<TextMeshProUGUI>();
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Full-range anchors with a zero sizeDelta and position make the rect exactly cover its
    /// parent.
    /// </summary>
    private static void StretchToParent(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Binds a key from the "UI" table. The handler checks the target because the text may already
    /// be destroyed. The pair is stored so OnDestroy can unsubscribe it.
    /// </summary>
    private void BindLocalized(TMP_Text target, string key)
    {
        var source = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            if (target != null) target.text = value;
        };
        source.StringChanged += handler;
        bindings.Add((source, handler));
    }

    /// <summary>
    /// Same as BindLocalized, but the pair is stored in rowBindings and released at the next
    /// Rebuild.
    /// </summary>
    private void BindRowLocalized(TMP_Text target, string key)
    {
        var source = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value =>
        {
            if (target != null) target.text = value;
        };
        source.StringChanged += handler;
        rowBindings.Add((source, handler));
    }

    // Toggle-Beschriftungen folgen dem Sprachwechsel.
    private void BindToggleLabels()
    {
        // Both labels are cached in fields so the toggle can switch between them at once. Each new
        // value also refreshes the visible label.
        var show = new LocalizedString("UI", "impact_overview_show_text");
        LocalizedString.ChangeHandler showHandler = value =>
        {
            showTextLabel = value;
            RefreshToggleLabel();
        };
        show.StringChanged += showHandler;
        bindings.Add((show, showHandler));

        var hide = new LocalizedString("UI", "impact_overview_hide_text");
        LocalizedString.ChangeHandler hideHandler = value =>
        {
            hideTextLabel = value;
            RefreshToggleLabel();
        };
        hide.StringChanged += hideHandler;
        bindings.Add((hide, hideHandler));
    }

    /// <summary>
    /// Cached localized texts for the toggle button, filled by the handlers in BindToggleLabels.
    /// </summary>
    private string showTextLabel = "";
    private string hideTextLabel = "";

    /// <summary>
    /// Detaches each row handler from its LocalizedString and empties the list.
    /// </summary>
    private void ClearRowBindings()
    {
        foreach (var (source, handler) in rowBindings)
        {
            source.StringChanged -= handler;
        }

        rowBindings.Clear();
    }

    /// <summary>
    /// Clears the singleton only if it points at this object, then detaches all handlers so the
    /// LocalizedString objects stop calling into this object's texts.
    /// </summary>
    private void OnDestroy()
    {
        if (instance == this) instance = null;
        foreach (var (source, handler) in bindings)
        {
            source.StringChanged -= handler;
        }

        bindings.Clear();
        ClearRowBindings();
    }

    /// <summary>
    /// Forwards left clicks only; other buttons are ignored. It sits on row backgrounds and cell
    /// overlays and receives clicks only where its object's image takes raycasts.
    /// </summary>
    private class RowClickRelay : MonoBehaviour, IPointerClickHandler
    {
        public Action onLeftClick;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            onLeftClick?.Invoke();
        }
    }

    /// <summary>
    /// One per visible question cell. questionIndex indexes the question data, not the column, and
    /// the three UI parts are refreshed or toggled in place.
    /// </summary>
    private class QuestionCellVisual
    {
        public int questionIndex;
        public TextMeshProUGUI primaryText;
        public TextMeshProUGUI secondaryText;
        public Image clickOverlay;
    }

    /// <summary>
    /// wasComplete holds the last applied completeness, so the refresh recolors a row only when it
    /// changes. questionCells holds only the visible question cells.
    /// </summary>
    private class RowVisual
    {
        public Guid flowId;
        public Image background;
        public bool wasComplete;
        public readonly List<QuestionCellVisual> questionCells = new List<QuestionCellVisual>();
    }
}

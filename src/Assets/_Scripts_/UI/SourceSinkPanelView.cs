/*
 * Builds a runtime panel that takes the place and size of a given RectTransform and splits it into
 * two stacked zones, sources above and sinks below, each with a header, a separator, a vertical
 * list of role rows and a hint shown while the list is empty. Rebuild reads RENRIRENManager's
 * current exchange analysis, destroys the old rows and creates one row per role; it runs once
 * after construction and again on the analysis-changed and map-loaded events while the panel is
 * enabled. Dropping a role tests the pointer against each zone's screen rect, opens
 * ExchangeReasonPrompt, and assigns the role only inside the prompt's callback. Localized strings
 * are subscribed through StringChanged and recorded with their handlers so they can be
 * unsubscribed later: row bindings are released on each Rebuild and fixed bindings on destroy.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

/// <summary>
/// A panel exposing two drop zones for the roles of the exchange analysis:
/// sources and sinks.
///
/// Drops are detected by testing the pointer against each zone's screen rect, so
/// the panel needs no per element drag handler.
/// </summary>
public class SourceSinkPanelView : MonoBehaviour
{
    /// <summary>
    /// Used both as the gap around the zones inside the panel and as the inset inside each zone.
    /// </summary>
    private const float Padding = 12f;
    private const float ZoneSpacing = 12f;
    private const float HeaderHeight = 34f;
    private const float EntryHeight = 34f;
    private const float EntrySpacing = 6f;
    private const float RemoveButtonSize = 22f;
    private const float HeaderFontSize = 19f;
    private const float EntryFontSize = 16f;
    private const float HintFontSize = 15f;

    private static readonly Color PanelColor = new(0.8207547f, 0.9341975f, 1f, 0.392f);
    private static readonly Color ZoneColor = new(0.91f, 0.92f, 0.94f, 0.96f);
    private static readonly Color EntryColor = new(1f, 1f, 1f, 0.9f);
    private static readonly Color InkColor = new(0.13f, 0.15f, 0.19f);
    private static readonly Color HintColor = new(0.42f, 0.45f, 0.5f);
    private static readonly Color RemoveColor = new(0.72f, 0.27f, 0.27f);

    /// <summary>
    /// The zone rects are hit-tested for drops, the content rects hold the rows, and the hint rects
    /// are the persistent empty-state children.
    /// </summary>
    private RectTransform sourceZone;
    private RectTransform sourceContent;
    private RectTransform sourceHint;
    private RectTransform sinkZone;
    private RectTransform sinkContent;
    private RectTransform sinkHint;

    /// <summary>
    /// Filled by a localized binding set up in Build and stays empty until that string resolves.
    /// </summary>
    private string missingReasonText = string.Empty;

    /// <summary>
    /// Bindings owned by the current rows; released at the start of every Rebuild so handlers of
    /// destroyed rows do not pile up.
    /// </summary>
    private readonly List<(LocalizedString entry, LocalizedString.ChangeHandler handler)> entryBindings =
        new List<(LocalizedString entry, LocalizedString.ChangeHandler handler)>();

    /// <summary>
    /// Bindings for headers, hints and the missing-reason note, which live as long as the panel and
    /// are released only in OnDestroy.
    /// </summary>
    private readonly List<(LocalizedString entry, LocalizedString.ChangeHandler handler)> staticBindings =
        new List<(LocalizedString entry, LocalizedString.ChangeHandler handler)>();

    /// <summary>
    /// Cleared only by the instance that holds it, so destroying an older panel cannot null out a
    /// newer one.
    /// </summary>
    public static SourceSinkPanelView Instance { get; private set; }

    /// <summary>
    /// Build runs after the geometry is copied, because it derives the zone heights from the
    /// resulting rect height.
    /// </summary>
    public static SourceSinkPanelView Create(RectTransform parent, RectTransform geometry)
    {
        var go = new GameObject("SourceAndSinkPanel", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = geometry.anchorMin;
        rt.anchorMax = geometry.anchorMax;
        rt.pivot = geometry.pivot;
        rt.anchoredPosition = geometry.anchoredPosition;
        rt.sizeDelta = geometry.sizeDelta;
        rt.localScale = geometry.localScale;

        var image = go.AddComponent<Image>();
        image.color = PanelColor;
        image.raycastTarget = true;

        var view = go.AddComponent<SourceSinkPanelView>();
        view.Build();
        return view;
    }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        // Unsubscribes every localized handler so none of them calls back into this destroyed
        // panel.
        ClearBindings(entryBindings);
        ClearBindings(staticBindings);
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void OnEnable()
    {
        // These subscriptions are removed in OnDisable, so while the panel is disabled, analysis
        // changes and map loads are not received.
        RENRIRENManager.ExchangeAnalysisChanged += Rebuild;
        RENRIRENManager.MapLoaded += OnMapLoaded;
    }

    private void OnDisable()
    {
        RENRIRENManager.ExchangeAnalysisChanged -= Rebuild;
        RENRIRENManager.MapLoaded -= OnMapLoaded;

        // Hiding the panel also closes any open reason bubble and pending reason prompt.
        ExchangeReasonTooltip.HideAll();
        ExchangeReasonPrompt.Close();
    }

    /// <summary>
    /// The loaded map data is ignored; the rows are rebuilt from the manager's current analysis.
    /// </summary>
    private void OnMapLoaded(FullHoloMapDto _)
    {
        Rebuild();
    }

#region BUILD

    private void Build()
    {
        var panelHeight = ((RectTransform)transform).rect.height;
        // Splits the height left after outer padding and spacing evenly: with a 400 panel, (400 -
        // 24 - 12) * 0.5 = 182 per zone.
        var zoneHeight = (panelHeight - Padding * 2f - ZoneSpacing) * 0.5f;

        var sources = CreateZone("SourcesZone", -Padding, zoneHeight, "exchange_sources");
        sourceZone = sources.zone;
        sourceContent = sources.content;
        sourceHint = sources.hint;

        // With the 182 example, sinks start at -(12 + 182 + 12) = -206 and end at -388, leaving 12
        // of padding at the bottom.
        var sinks = CreateZone("SinksZone", -(Padding + zoneHeight + ZoneSpacing), zoneHeight, "exchange_sinks");
        sinkZone = sinks.zone;
        sinkContent = sinks.content;
        sinkHint = sinks.hint;

        BindLocalizedValue(staticBindings, "exchange_reason_missing", value => missingReasonText = value);

        Rebuild();
    }

    /// <summary>
    /// Anchors the zone to the top edge, stretched horizontally and inset by Padding; top is its
    /// offset from the panel top, and height is set through sizeDelta once the offsets have fixed
    /// the width.
    /// </summary>
    private (RectTransform zone, RectTransform content, RectTransform hint) CreateZone(string name, float top,
        float height, string titleKey)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var zone = (RectTransform)go.transform;
        zone.SetParent(transform, false);
        zone.anchorMin = new Vector2(0f, 1f);
        zone.anchorMax = new Vector2(1f, 1f);
        zone.pivot = new Vector2(0.5f, 1f);
        zone.offsetMin = new Vector2(Padding, 0f);
        zone.offsetMax = new Vector2(-Padding, 0f);
        zone.anchoredPosition = new Vector2(0f, top);
        zone.sizeDelta = new Vector2(zone.sizeDelta.x, height);

        var zoneImage = go.AddComponent<Image>();
        zoneImage.sprite = UISprites.RoundedRect;
        zoneImage.type = Image.Type.Sliced;
        zoneImage.color = ZoneColor;
        zoneImage.raycastTarget = true;

        // Clips rows that overflow the zone when a list is longer than the zone is tall.
        go.AddComponent<RectMask2D>();

        // ---- Header --------------------------------------------------------

        var header = CreateText(zone, "Header", HeaderFontSize, InkColor);
        header.fontStyle = FontStyles.Bold;
        header.alignment = TextAlignmentOptions.Left;

        var headerRect = header.rectTransform;
        headerRect.anchorMin = new Vector2(0f, 1f);
        headerRect.anchorMax = new Vector2(1f, 1f);
        headerRect.pivot = new Vector2(0.5f, 1f);
        headerRect.offsetMin = new Vector2(Padding, 0f);
        headerRect.offsetMax = new Vector2(-Padding, 0f);
        headerRect.anchoredPosition = new Vector2(0f, -6f);
        headerRect.sizeDelta = new Vector2(headerRect.sizeDelta.x, HeaderHeight);
        BindLocalized(staticBindings, header, titleKey);

        // ---- Separator -----------------------------------------------------

        var separatorGo = new GameObject("Separator", typeof(RectTransform));
        var separatorRect = (RectTransform)separatorGo.transform;
        separatorRect.SetParent(zone, false);
        separatorRect.anchorMin = new Vector2(0f, 1f);
        separatorRect.anchorMax = new Vector2(1f, 1f);
        separatorRect.pivot = new Vector2(0.5f, 1f);
        separatorRect.offsetMin = new Vector2(Padding, 0f);
        separatorRect.offsetMax = new Vector2(-Padding, 0f);
        // Places the one-unit line directly under the header, 6 + 34 = 40 below the zone top.
        separatorRect.anchoredPosition = new Vector2(0f, -(6f + HeaderHeight));
        separatorRect.sizeDelta = new Vector2(separatorRect.sizeDelta.x, 1f);

        var separatorImage = separatorGo.AddComponent<Image>();
        separatorImage.color = new Color(0f, 0f, 0f, 0.15f);
        separatorImage.raycastTarget = false;

        // ---- Content -------------------------------------------------------

        var contentGo = new GameObject("Entries", typeof(RectTransform));
        var content = (RectTransform)contentGo.transform;
        content.SetParent(zone, false);
        content.anchorMin = new Vector2(0f, 0f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = new Vector2(Padding, Padding);
        // The top inset of 48 clears the header and separator (6 + 34 + 1 = 41) with a small gap;
        // the list stretches over the rest of the zone.
        content.offsetMax = new Vector2(-Padding, -48f);

        var layout = contentGo.AddComponent<VerticalLayoutGroup>();
        layout.spacing = EntrySpacing;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        // Rows are stretched to full width, while their height comes from each row's
        // LayoutElement.
        layout.childForceExpandHeight = false;

        // ---- Empty hint ----------------------------------------------------

        var hintText = CreateText(content, "Hint", HintFontSize, HintColor);
        hintText.alignment = TextAlignmentOptions.Top;
        hintText.textWrappingMode = TextWrappingModes.Normal;
        hintText.fontStyle = FontStyles.Italic;
        BindLocalized(staticBindings, hintText, "exchange_drop_hint");

        return (zone, content, hintText.rectTransform);
    }

    /// <summary>
    /// Does nothing until Build has created both contents. Order matters: tooltips are hidden
    /// first, then row bindings are released and rows destroyed before new rows are made. A missing
    /// manager or analysis passes null lists, so both zones show their hints.
    /// </summary>
    public void Rebuild()
    {
        if (sourceContent == null || sinkContent == null)
        {
            return;
        }

        // The pointer may still be hovering an entry that is about to be destroyed:
        // its exit event would then never fire and leave the bubble stranded.
        ExchangeReasonTooltip.HideAll();

        ClearBindings(entryBindings);
        ClearEntries(sourceContent);
        ClearEntries(sinkContent);

        var analysis = RENRIRENManager.Instance?.CurrentExchangeAnalysis;

        FillZone(sourceContent, sourceHint, analysis?.Sources, true);
        FillZone(sinkContent, sinkHint, analysis?.Sinks, false);
    }

    private void FillZone(RectTransform content, RectTransform hint, List<Role> roles, bool isSource)
    {
        // A null or empty list shows the hint and adds no rows; otherwise the hint is hidden and
        // rows follow the list order.
        var empty = roles == null || roles.Count == 0;
        if (hint != null)
        {
            hint.gameObject.SetActive(empty);
        }

        if (empty)
        {
            return;
        }

        foreach (var role in roles)
        {
            CreateEntry(content, role, isSource);
        }
    }

    private void CreateEntry(RectTransform content, Role role, bool isSource)
    {
        var go = new GameObject("Entry", typeof(RectTransform));
        go.transform.SetParent(content, false);

        var layout = go.AddComponent<LayoutElement>();
        layout.minHeight = EntryHeight;
        layout.preferredHeight = EntryHeight;

        var image = go.AddComponent<Image>();
        image.sprite = UISprites.RoundedRect;
        image.type = Image.Type.Sliced;
        image.color = EntryColor;
        image.raycastTarget = true;

        // The justification rides on the entry, whose rect covers the label.
        var roleId = role.Id;
        var hover = go.AddComponent<ExchangeReasonHover>();
        // The provider runs at hover time, so the bubble shows the manager's reason as it is then,
        // not as it was when the row was built.
        hover.TextProvider = () => ReasonTextFor(roleId, isSource);

        var label = CreateText((RectTransform)go.transform, "Label", EntryFontSize, InkColor);
        label.alignment = TextAlignmentOptions.Left;
        var labelRect = label.rectTransform;
        labelRect.anchorMin = new Vector2(0f, 0f);
        labelRect.anchorMax = new Vector2(1f, 1f);
        labelRect.offsetMin = new Vector2(10f, 0f);
        // The right inset of 22 + 12 = 34 leaves room for the remove button, which sits 8 from the
        // edge and is 22 wide, ending 30 from the edge.
        labelRect.offsetMax = new Vector2(-(RemoveButtonSize + 12f), 0f);

        SetEntryLabel(label, role);

        // ---- Remove button -------------------------------------------------

        var buttonGo = new GameObject("Remove", typeof(RectTransform));
        var buttonRect = (RectTransform)buttonGo.transform;
        buttonRect.SetParent(go.transform, false);
        buttonRect.anchorMin = buttonRect.anchorMax = new Vector2(1f, 0.5f);
        buttonRect.pivot = new Vector2(1f, 0.5f);
        buttonRect.anchoredPosition = new Vector2(-8f, 0f);
        buttonRect.sizeDelta = new Vector2(RemoveButtonSize, RemoveButtonSize);

        var buttonImage = buttonGo.AddComponent<Image>();
        buttonImage.sprite = UISprites.RoundedRect;
        buttonImage.type = Image.Type.Sliced;
        buttonImage.color = new Color(0f, 0f, 0f, 0.06f);
        buttonImage.raycastTarget = true;

        var cross = CreateText(buttonRect, "X", EntryFontSize, RemoveColor);
        cross.text = "×";
        cross.alignment = TextAlignmentOptions.Center;
        cross.rectTransform.anchorMin = Vector2.zero;
        cross.rectTransform.anchorMax = Vector2.one;
        cross.rectTransform.offsetMin = Vector2.zero;
        cross.rectTransform.offsetMax = Vector2.zero;

        var button = buttonGo.AddComponent<Button>();
        button.targetGraphic = buttonImage;

        // Only asks the manager to remove the role; the row itself is not touched here and
        // disappears only when Rebuild runs again.
        button.onClick.AddListener(() =>
        {
            RENRIRENManager.Instance?.RemoveRoleFromExchange(roleId, isSource);
        });
    }

    /// <summary>
    /// Shows the collab (or the localized "you") in bold, followed by the role's own
    /// description in the map's role text colour when the role has one.
    /// </summary>
    private void SetEntryLabel(TextMeshProUGUI label, Role role)
    {
        // A whitespace-only description counts as none, so no empty coloured part is appended.
        var description = string.IsNullOrWhiteSpace(role.Description) ? null : role.Description.Trim();

        // The colour is read once when the row is built; ToHtmlStringRGB drops alpha and gives the
        // six hex digits used in the color tag.
        var colorHex = ColorUtility.ToHtmlStringRGB(
            MapController.Instance != null ? MapController.Instance.RoleTextColor : InkColor);

        void Apply(string displayName)
        {
            // Uses Unity's destroyed-object check, since a localized callback can arrive after the
            // row has been destroyed.
            if (label == null)
            {
                return;
            }

            label.text = description == null
                ? $"<b>{displayName}</b>"
                : $"<b>{displayName}</b>  <color=#{colorHex}>{description}</color>";
        }

        // The label text arrives through StringChanged; the binding goes into entryBindings so the
        // next Rebuild unsubscribes it.
        if (role.IsYou)
        {
            var youString = new LocalizedString("UI", "you");
            LocalizedString.ChangeHandler youHandler = value => Apply(value);
            youString.StringChanged += youHandler;
            entryBindings.Add((youString, youHandler));
            return;
        }

        // A collab's name wins over the role's own name; the role name is used when there is no
        // map controller or no matching collab.
        var collab = MapController.Instance != null
            ? MapController.Instance.GetCollab(role.CollabId)
            : null;

        Apply(collab != null ? collab.Name : role.Name);
    }

#endregion

#region DROP

    /// <summary>
    /// Assigns the role to the zone under the pointer once a reason is given.
    ///
    /// Returns false when the pointer was over no zone or the role already sits
    /// in that zone.
    /// </summary>
    public bool TryDropRole(Guid roleId, Vector2 screenPosition)
    {
        // A hidden panel refuses drops even though its zone rects still exist.
        if (!gameObject.activeInHierarchy)
        {
            return false;
        }

        // Sources are tested first; the two zones do not overlap in the layout built by Build.
        if (ZoneContains(sourceZone, screenPosition))
        {
            return AskAndAssign(roleId, true);
        }

        // The && short-circuits, so the prompt opens only when the pointer is inside the sink
        // zone.
        return ZoneContains(sinkZone, screenPosition) && AskAndAssign(roleId, false);
    }

    private bool ZoneContains(RectTransform zone, Vector2 screenPosition)
    {
        if (zone == null)
        {
            return false;
        }

        // A null camera makes RectangleContainsScreenPoint treat the canvas as screen-space
        // overlay.
        var camera = MapController.Instance != null ? MapController.Instance.EventCamera : null;
        return RectTransformUtility.RectangleContainsScreenPoint(zone, screenPosition, camera);
    }

    private bool AskAndAssign(Guid roleId, bool isSource)
    {
        var renriren = RENRIRENManager.Instance;
        // Only membership in the target zone is checked; whether the role sits in the other zone
        // is not checked here.
        if (renriren == null || renriren.IsRoleInExchange(roleId, isSource))
        {
            return false;
        }

        // The callback runs after the drag already ended: re read the instance, a map
        // switch may have wiped the panel while the dialog was open.
        ExchangeReasonPrompt.Show(isSource,
            reason =>
            {
                if (RENRIRENManager.Instance == null)
                {
                    return;
                }

                RENRIRENManager.Instance.AssignRoleToExchange(roleId, isSource, reason);
            }, null);

        // True means the prompt was opened, not that the role was assigned; the cancel callback is
        // null.
        return true;
    }

    /// <summary>
    /// Resolves the justification shown in the entry's speech bubble. A role without
    /// one falls back to the localized missing-reason note instead of an empty bubble.
    /// </summary>
    private string ReasonTextFor(Guid roleId, bool isSource)
    {
        // Without a manager the reason is empty, so the missing-reason note is used.
        var reason = RENRIRENManager.Instance != null
            ? RENRIRENManager.Instance.GetExchangeReason(roleId, isSource)
            : string.Empty;

        if (!string.IsNullOrWhiteSpace(reason))
        {
            return reason;
        }

        // Can still be empty if the localized note has not resolved yet.
        return missingReasonText;
    }

#endregion

#region UI HELPERS

    private TextMeshProUGUI CreateText(RectTransform parent, string name, float fontSize, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);

        var text = go.AddComponent<TextMeshProUGUI>();
        // The shared style is applied first so the size and colour below override it; text
        // defaults to one line with an ellipsis, and the hint turns wrapping back on.
        RenrirenTextStyle.Apply(text);
        text.fontSize = fontSize;
        text.color = color;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        // Text never takes raycasts, so it cannot block hover on the row image or clicks on the
        // remove button.
        text.raycastTarget = false;
        return text;
    }

    private void BindLocalized(List<(LocalizedString entry, LocalizedString.ChangeHandler handler)> bindings,
        TMP_Text target, string key)
    {
        BindLocalizedValue(bindings, key, value =>
        {
            if (target != null)
            {
                target.text = value;
            }
        });
    }

    private void BindLocalizedValue(List<(LocalizedString entry, LocalizedString.ChangeHandler handler)> bindings,
        string key, Action<string> apply)
    {
        // Every key is looked up in the "UI" string table.
        LocalizedString entry = new LocalizedString("UI", key);
        LocalizedString.ChangeHandler handler = value => apply(value);
        // The same delegate instance is stored with its entry, because unsubscribing needs that
        // exact instance.
        entry.StringChanged += handler;
        bindings.Add((entry, handler));
    }

    private static void ClearBindings(List<(LocalizedString entry, LocalizedString.ChangeHandler handler)> bindings)
    {
        foreach (var binding in bindings)
        {
            binding.entry.StringChanged -= binding.handler;
        }

        // Emptying the list makes a second call do nothing.
        bindings.Clear();
    }

    /// <summary>
    /// Removes the entry rows but keeps the persistent Hint child.
    /// </summary>
    private void ClearEntries(RectTransform content)
    {
        // Iterates backwards because children are detached while looping.
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            var child = content.GetChild(i);
            if (child.name == "Hint")
            {
                continue;
            }

            // Destroy is deferred to the end of the frame, so detaching first removes the row from
            // the layout and from childCount before the new rows are added.
            child.SetParent(null, false);
            Destroy(child.gameObject);
        }
    }

#endregion
}

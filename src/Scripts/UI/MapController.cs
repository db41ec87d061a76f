using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Baut und steuert die Map im Viewport.
///
/// Aufbau: der Viewport (RectTransform + RectMask2D) ist fest; darin liegt die
/// Content-Flaeche. Jede Rolle ist ein Kind des Content als
/// <see cref="MapNodeView"/>, deren anchoredPosition die Position der Rolle
/// auf der Map ist. Flows zwischen zwei Rollen liegen als
/// <see cref="MapFlowView"/> in einer eigenen Flow-Ebene ueber den Knoten.
/// </summary>
public class MapController : MonoBehaviour
{
    [Serializable]
    public struct CollabColorMapping
    {
        public string materialName;
        public Color color;
    }

    [Header("Map-Aufbau")]
    [Tooltip("Der sichtbare Ausschnitt (mit RectMask2D). Nur was hier drin liegt, ist zu sehen.")]
    [SerializeField] private RectTransform viewport;

    [Tooltip("Die verschiebbare Fläche. Knoten sind Kinder davon; ihre anchoredPosition wird gespeichert.")]
    [SerializeField] private RectTransform content;

    [Tooltip("Prefab eines Map-Knotens (braucht MapNodeView).")]
    [SerializeField] private GameObject nodePrefab;

    [Header("Flows")]
    [Tooltip("Farbe der Flow-Pfeile.")]
    [SerializeField] private Color flowColor = new Color(0.15f, 0.6f, 1f);

    [Tooltip("Farbe von Flows zur 'You'-Rolle in der Wirkungsanalyse, deren Fragebogen vollständig beantwortet ist.")]
    [SerializeField] private Color youFlowColor = new Color(0.2f, 0.75f, 0.35f);

    [Tooltip("Farbe von Flows zur 'You'-Rolle in der Wirkungsanalyse, deren Fragebogen noch offene Fragen hat.")]
    [SerializeField] private Color youFlowIncompleteColor = new Color(0.85f, 0.25f, 0.25f);

    [Tooltip("Farbe von Flows, die über den Fragebogen 'Findung neuer Wertflüsse/Rollen' erzeugt wurden (Flow.IsNew) - in jeder Ansicht.")]
    [SerializeField] private Color newFlowColor = new Color(0.6f, 0.3f, 0.85f);

    [Tooltip("Linienstärke der Pfeile in UI-Einheiten.")]
    [SerializeField] private float flowThickness = 4f;

    [Tooltip("Länge der Pfeilspitze (gefülltes Dreieck an der Zielseite).")]
    [SerializeField] private float flowHeadLength = 18f;

    [Tooltip("Seitlicher Abstand zwischen mehreren Pfeilen, die dasselbe Rollen-Paar verbinden.")]
    [SerializeField] private float flowLaneSpacing = 18f;

    [Header("Knoten-Texte")]
    [Tooltip("Farbe des Rollentexts unter dem Namen (auch in der Legende erklärt).")]
    [SerializeField] private Color roleTextColor = new Color(0.16f, 0.5f, 0.86f);

    [Header("Farben der Klone")]
    [Tooltip("Ordnet den MaterialName eines Collabs (z.B. 'Blue 3') einer Farbe für den Knoten zu.")]
    [SerializeField] private List<CollabColorMapping> collabColors = new List<CollabColorMapping>();

    [SerializeField] private Color fallbackColor = new Color(0.6f, 0.6f, 0.6f);

    public static MapController Instance { get; private set; }

    public RectTransform Viewport => viewport;
    public Color RoleTextColor => roleTextColor;

    /// <summary>
    /// Kamera des Root-Canvas fuer die Umrechnung von Screen-Punkten
    /// (RectangleContainsScreenPoint/ScreenPointToLocalPointInRectangle).
    /// Null, wenn kein Canvas gefunden wurde.
    /// </summary>
    public Camera EventCamera =>
        rootCanvas != null ? rootCanvas.worldCamera : null;

    /// <summary>RectTransform des Root-Canvas (null ohne Canvas).</summary>
    public RectTransform RootCanvasRect =>
        rootCanvas != null ? rootCanvas.transform as RectTransform : null;

    /// <summary>Laeuft gerade eine Flow-Erstellung (Vorschau-Pfeil vorhanden)?</summary>
    public bool IsLinking => previewFlow != null;

    private readonly Dictionary<Guid, MapNodeView> nodes = new Dictionary<Guid, MapNodeView>();
    private readonly Dictionary<Guid, MapFlowView> flowViews = new Dictionary<Guid, MapFlowView>();
    private Canvas rootCanvas;

    private RectTransform flowLayer;
    private MapFlowView previewFlow;
    private Guid previewSourceRoleId;
    private int lastFlowInteractionFrame = -1;

    void Awake()
    {
        // If several controllers wake, the last one to run Awake becomes Instance.
        Instance = this;
        rootCanvas = GetComponentInParent<Canvas>();
        // The legend and overlay buttons are created only when a viewport is assigned.
        if (viewport != null)
        {
            MapLegendView.Create(
                viewport,
                flowColor,
                youFlowColor,
                youFlowIncompleteColor,
                newFlowColor,
                roleTextColor);

            MapInfoButtonView.Create(viewport);
            RENRIRENReflectionAnswerView.Create(viewport);

            ImpactOverviewButtonView.Create(viewport);
            InnovationOverviewButtonView.Create(viewport);
        }
    }

    void OnEnable()
    {
        // Paired with Release in OnDisable, so every enable/disable cycle holds exactly one
        // reference.
        CollabPreviewStudio.Acquire();

        RENRIRENManager.MapLoaded += BuildMap;
        RENRIRENManager.NewFlowCreationFlowChanged += OnNewFlowCreationFlowChanged;
        RENRIRENManager.NewFlowCreationRoleChanged += OnNewFlowCreationRoleChanged;
        // Falls die Map schon geladen ist, bevor dieses Objekt aktiv wird.
        if (RENRIRENManager.Instance != null && RENRIRENManager.Instance.CurrentMap != null)
            BuildMap(RENRIRENManager.Instance.CurrentMap);
    }

    void OnDisable()
    {
        // The same handlers as in OnEnable, so repeated enabling does not stack subscriptions.
        RENRIRENManager.MapLoaded -= BuildMap;
        RENRIRENManager.NewFlowCreationFlowChanged -= OnNewFlowCreationFlowChanged;
        RENRIRENManager.NewFlowCreationRoleChanged -= OnNewFlowCreationRoleChanged;
        // When disabled, any running flow creation and all open prompts are closed so nothing
        // stays open.
        CancelFlowCreation();
        MapNodeRenamePrompt.Close();
        MapFlowRenamePrompt.Close();
        MapControlsInfoPrompt.Close();
        MapExchangeInfoPrompt.Close();
        RENRIRENReflectionAnswerPrompt.Close();
        ImpactFlowPrompt.Close();
        ImpactFlowReviewPrompt.Close();
        ImpactOverviewPrompt.Close();
        InnovationFlowPrompt.Close();
        InnovationFlowReviewPrompt.Close();
        InnovationOverviewPrompt.Close();
        CollabPreviewStudio.Release();
    }

    /// <summary>Baut die Map aus dem DTO neu auf (Knoten + Flows).</summary>
    public void BuildMap(FullHoloMapDto map)
    {
        // Clearing happens before the null checks, so a null map or missing setup leaves an empty
        // map instead of stale nodes.
        ClearNodes();
        ClearFlows();
        // Null Roles builds nothing, while null Flows is treated as no flows.
        if (map?.Roles == null || content == null || nodePrefab == null)
            return;

        foreach (var role in map.Roles)
            SpawnNode(role);

        foreach (var flow in map.Flows ?? Enumerable.Empty<Flow>())
            SpawnFlowView(flow);

        Debug.Log($"<color=cyan>[Map]</color> {map.Roles.Count} Knoten und {map.Flows?.Count ?? 0} Flows aufgebaut.");
    }

    private void ClearNodes()
    {
        foreach (var kv in nodes)
        {
            if (kv.Value != null)
                Destroy(kv.Value.gameObject);
        }
        nodes.Clear();
    }

    private void ClearFlows()
    {
        // The preview arrow lives in the flow layer but is not tracked in flowViews, so it has to
        // be removed separately.
        CancelFlowCreation();
        foreach (var kv in flowViews)
        {
            if (kv.Value != null)
                Destroy(kv.Value.gameObject);
        }
        flowViews.Clear();
    }

    private RectTransform EnsureFlowLayer()
    {
        if (flowLayer != null) return flowLayer;
        if (content == null) return null;

        var layerObject = new GameObject("FlowLayer", typeof(RectTransform));
        flowLayer = layerObject.transform as RectTransform;
        flowLayer.SetParent(content, false);
        flowLayer.anchorMin = Vector2.zero;
        flowLayer.anchorMax = Vector2.one;
        flowLayer.offsetMin = Vector2.zero;
        flowLayer.offsetMax = Vector2.zero;
        flowLayer.localScale = Vector3.one;
        // The layer must be the last child of content so that arrows draw over the nodes.
        flowLayer.SetAsLastSibling();
        return flowLayer;
    }

    /// <summary>
    /// Instantiated den View eines Flows im Flow-Layer (über den Knoten,
    /// <see cref="MapFlowView"/>, Datenquelle: <see cref="Flow"/>).
    /// </summary>
    private MapFlowView SpawnFlowView(Flow flow)
    {
        if (flow == null || content == null)
            return null;

        var flowObject = MapFlowView.Create(
            EnsureFlowLayer() ?? content,
            flowColor,
            youFlowColor,
            youFlowIncompleteColor,
            newFlowColor,
            flowThickness,
            flowHeadLength);
        flowObject.BindFlow(flow, this);
        // Keyed by flow Id. A second view for the same Id replaces the dictionary entry.
        flowViews[flow.Id] = flowObject;
        RefreshFlowLanes();
        return flowObject;
    }

    /// <summary>
    /// Verteilt mehrere Flows, die dasselbe Rollen-Paar verbinden (in beiden
    /// Richtungen), nebeneinander ohne Überlappung, sortiert nach
    /// <see cref="MapFlowView.FlowId"/>.
    /// </summary>
    private void RefreshFlowLanes()
    {
        var groups = flowViews.Values
            .Where(view => view != null)
            .GroupBy(view => GetRolePairKey(view.FromRoleId, view.ToRoleId));

        foreach (var group in groups)
        {
            // Sorting by FlowId gives every flow the same slot on each refresh, whatever order the
            // dictionary enumerates in.
            var lane = group.OrderBy(view => view.FlowId).ToList();
            for (int i = 0; i < lane.Count; i++)
            {
                // Centres the lane fan on the straight line between the two nodes. With
                // flowLaneSpacing 18, three flows get -18, 0 and 18, two flows get -9 and 9, and a
                // single flow stays at 0.
                float offset = (i - (lane.Count - 1) * 0.5f) * flowLaneSpacing;
                lane[i].SetLaneOffset(offset);
            }
        }
    }

    /// <summary>Richtungsunabhaengiger Schluessel fuer ein Rollen-Paar.</summary>
    private static (Guid, Guid) GetRolePairKey(Guid first, Guid second)
    {
        // Orders the two ids so that A→B and B→A produce the same key and share one lane set,
        // which keeps opposite-direction flows from overlapping.
        if (first.CompareTo(second) > 0)
            return (second, first);
        return (first, second);
    }
    
    private MapNodeView SpawnNode(Role role)
    {
        var go = Instantiate(nodePrefab, content);
        var view = go.GetComponent<MapNodeView>();
        if (view == null)
        {
            Debug.LogError("[Map] Node-Prefab hat keine MapNodeView-Komponente.");
            Destroy(go);
            return null;
        }
        view.Bind(role, this);
        nodes[role.Id] = view;
        // Die Flow-Ebene bleibt ueber allen Knoten.
        if (flowLayer != null) flowLayer.SetAsLastSibling();
        return view;
    }

    // --- Koordinaten-Umrechnung ---

    /// <summary>Liegt der Screen-Punkt im sichtbaren Ausschnitt?</summary>
    public bool IsOverMap(Vector2 screenPosition)
    {
        if (viewport == null) return false;
        return RectTransformUtility.RectangleContainsScreenPoint(viewport, screenPosition, EventCamera);
    }

    /// <summary>
    /// Rechnet einen Screen-Punkt in Content-Koordinaten um (dort stecken
    /// Position und Knoten). Funktioniert für Zoom genauso wie für Pan, weil
    /// die Umrechnung über den Content-Rect auf derselben Hierarchie-Ebene
    /// stattfindet wie die Position/Skalierung.
    /// </summary>
    public Vector2 ScreenToMapPosition(Vector2 screenPosition)
    {
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            content, screenPosition, EventCamera, out Vector2 localPoint);
        return localPoint;
    }

    /// <summary>
    /// Platziert einen Klon des Collabs als Rolle an der Drop-Position
    /// (<see cref="RENRIRENManager.AddCollabToMap"/>) und baut den Knoten.
    /// Vorher wird die Rollenbeschreibung ueber den
    /// <see cref="RolePromptController"/> abgefragt; ohne Prompt wird mit
    /// leerer Beschreibung platziert.
    /// </summary>
    public void DropCollabOnMap(Collab collab, Vector2 screenPosition)
    {
        if (collab == null || RENRIRENManager.Instance == null) return;
        if (!RENRIRENViewController.MapEditingAllowed) return;
        if (RENRIRENManager.Instance.CurrentMap == null)
        {
            Debug.LogWarning("[Map] Keine Map geladen – Klon kann nicht platziert werden.");
            return;
        }

        // Drop-Position vor dem Prompt umrechnen.
        var mapPosition = ScreenToMapPosition(screenPosition);

        // The callback captures mapPosition, so panning or zooming while the prompt is open does
        // not move the drop point.
        RequestRoleThenPlace((roleDescription) =>
        {
            var role = RENRIRENManager.Instance.AddCollabToMap(collab, mapPosition, roleDescription);
            if (role == null) return;
            SpawnNode(role);
            Debug.Log($"<color=green>[Map]</color> '{collab.Name}' als '{roleDescription}' platziert ({mapPosition.x:F0}/{mapPosition.y:F0}).");
        });
    }

    /// <summary>
    /// Platziert die 'You'-Rolle an der Drop-Position, analog zu
    /// <see cref="DropCollabOnMap"/>. Liegt schon eine 'You'-Rolle auf der
    /// Karte (<see cref="RENRIRENManager.HasYouRole"/>), passiert nichts.
    /// </summary>
    public void DropYouOnMap(Vector2 screenPosition)
    {
        if (RENRIRENManager.Instance == null) return;
        if (!RENRIRENViewController.MapEditingAllowed) return;
        if (RENRIRENManager.Instance.CurrentMap == null)
        {
            Debug.LogWarning("[Map] Keine Map geladen – 'You' kann nicht platziert werden.");
            return;
        }
        if (RENRIRENManager.Instance.HasYouRole) return;

        var mapPosition = ScreenToMapPosition(screenPosition);

        RequestRoleThenPlace((roleDescription) =>
        {
            // Checked a second time because the role prompt may stay open while another 'You' role
            // is placed.
            if (RENRIRENManager.Instance.HasYouRole) return;

            var role = RENRIRENManager.Instance.AddYouToMap(mapPosition, roleDescription);
            if (role == null) return;
            SpawnNode(role);
            Debug.Log($"<color=green>[Map]</color> 'You' als '{roleDescription}' platziert ({mapPosition.x:F0}/{mapPosition.y:F0}).");
        });
    }

    /// <summary>
    /// Öffnet den Rollen-Prompt vor der Platzierung, falls einer vorhanden
    /// ist - sonst wird sofort mit leerer Beschreibung platziert.
    /// </summary>
    private void RequestRoleThenPlace(Action<string> place)
    {
        if (RolePromptController.Instance != null)
        {
            RolePromptController.Instance.Show(place);
        }
        else
        {
            place(string.Empty);
        }
    }

    /// <summary>Entfernt einen Knoten samt angehaengter Flows und Rollen-Daten.</summary>
    public void RemoveNode(Guid roleId)
    {
        if (nodes.TryGetValue(roleId, out var view) && view != null)
            Destroy(view.gameObject);
        nodes.Remove(roleId);

        // Also collects null entries, so destroyed views are removed from the dictionary.
        var attached = flowViews
            .Where(kv => kv.Value == null || kv.Value.FromRoleId == roleId || kv.Value.ToRoleId == roleId)
            .Select(kv => kv.Key)
            .ToList();
        foreach (var flowId in attached)
        {
            if (flowViews[flowId] != null)
                Destroy(flowViews[flowId].gameObject);
            flowViews.Remove(flowId);
        }

        // Lane offsets are recalculated only when at least one flow was removed.
        if (attached.Count > 0)
            RefreshFlowLanes();

        // A preview whose source node was removed has nothing to start from.
        if (IsLinking && previewSourceRoleId == roleId)
            CancelFlowCreation();

        // The data is removed only after the views are gone.
        RENRIRENManager.Instance?.RemoveRole(roleId);
    }

    /// <summary>
    /// Umbenennen eines Knotens: setzt die Beschreibung
    /// (<see cref="RENRIRENManager.SetRoleDescription"/>), benennt den zugehoerigen
    /// Collab um (bzw. ohne Collab die Rolle selbst) und aktualisiert alle
    /// Knoten derselben Rolle und desselben Collabs.
    /// </summary>
    public void ApplyNodeRename(Guid roleId, string newName, string newDescription)
    {
        var role = RENRIRENManager.Instance?.CurrentMap?.Roles?.FirstOrDefault(r => r.Id == roleId);
        if (role == null) return;

        RENRIRENManager.Instance.SetRoleDescription(roleId, newDescription);

        // Die 'You'-Rolle trägt keinen Rollennamen – nur die Beschreibung ändern.
        if (!role.IsYou)
        {
            // A null name becomes an empty string, and an empty name leaves the current name
            // unchanged.
            string trimmedName = newName?.Trim() ?? string.Empty;

            var collab = GetCollab(role.CollabId);
            if (collab != null)
            {
                // An unchanged name triggers no save call.
                if (!string.IsNullOrEmpty(trimmedName) && collab.Name != trimmedName)
                    RenameCollabAsync(collab, trimmedName);
            }
            else if (!string.IsNullOrEmpty(trimmedName))
            {
                // Kein passender Collab - Name an der Rolle selbst halten.
                role.Name = trimmedName;
                RENRIRENManager.Instance.MarkDirty();
            }
        }

        // Alle Knoten aktualisieren: diese Rolle direkt und alle Knoten
        // mit demselben Collab.
        foreach (var node in nodes.Values)
        {
            if (node == null) continue;
            // The 'You' role is left out of the collab match. Nodes that share a CollabId show
            // that collab's name, so they all need a refresh.
            if (node.RoleId == roleId || (!role.IsYou && node.CollabId == role.CollabId))
                node.RefreshFromData();
        }

    }

    /// <summary>
    /// Setzt den neuen Collab-Namen und speichert die Tool-Instanz
    /// (<see cref="ToolSessionData"/>) ueber die API.
    /// </summary>
    private async void RenameCollabAsync(Collab collab, string newName)
    {
        collab.Name = newName;

        // Without a session the rename stays local and is not saved.
        if (ToolSessionData.Instance == null) return;
        if (await ApiService.Instance.UpdateToolInstanceAsync(ToolSessionData.Instance))
            Debug.Log($"<color=green>[Map]</color> Collab umbenannt zu '{newName}'.");
        else
            Debug.LogError("[Map] Collab-Umbenennung konnte nicht gespeichert werden.");
    }

    /// <summary>
    /// Startet die Flow-Erstellung an einer Rolle: ein Vorschau-Pfeil bleibt
    /// bestehen, bis ein Zielknoten angetippt wird (<see
    /// cref="TryCompleteFlow"/>) oder ein Klick ins Leere die Erstellung
    /// abbricht.
    /// </summary>
    public void StartFlowFrom(Guid roleId)
    {
        // Only one preview exists at a time, so any earlier preview is dropped first.
        CancelFlowCreation();
        if (content == null || !nodes.ContainsKey(roleId))
            return;
        if (!RENRIRENViewController.MapEditingAllowed)
            return;

        var flowObject = MapFlowView.Create(
            EnsureFlowLayer() ?? content,
            flowColor,
            youFlowColor,
            youFlowIncompleteColor,
            newFlowColor,
            flowThickness,
            flowHeadLength);
        flowObject.BindPreview(roleId, this);
        // Keeps the preview above the existing flows.
        flowObject.transform.SetAsLastSibling();
        previewFlow = flowObject;
        previewSourceRoleId = roleId;
        // Marks the starting click as handled, so the coroutine that Update starts for this same
        // click does not cancel the new preview at once.
        lastFlowInteractionFrame = Time.frameCount;
        Debug.Log($"<color=cyan>[Map]</color> Flow-Erstellung gestartet an Rolle {roleId}.");
    }

    /// <summary>
    /// Schliesst die Flow-Erstellung mit dem angetippten Zielknoten ab
    /// (Quelle = Startrolle). Gleiche Quelle und Ziel legen nichts an.
    /// Mit <see cref="FlowPromptController"/> werden Name und Art des Flows
    /// erst abgefragt, sonst wird sofort ein formaler Flow ohne Namen
    /// angelegt (<see cref="RENRIRENManager.AddFlow"/>).
    /// </summary>
    public bool TryCompleteFlow(Guid targetRoleId)
    {
        if (!IsLinking)
            return false;

        // Counts this tap as handled, so the pending click check does not treat it as a click into
        // empty space.
        lastFlowInteractionFrame = Time.frameCount;
        // Read before CancelFlowCreation, because that resets previewSourceRoleId to Guid.Empty.
        Guid sourceRoleId = previewSourceRoleId;
        CancelFlowCreation();

        // A self-loop creates nothing, but linking has already ended at this point.
        if (sourceRoleId == targetRoleId)
            return false;

        if (FlowPromptController.Instance != null)
        {
            // Returns true as soon as the prompt is shown, so the flow only exists once the prompt
            // calls back.
            FlowPromptController.Instance.Show((label, isFormal) => CreateFlow(sourceRoleId, targetRoleId, label, isFormal));
            return true;
        }

        return CreateFlow(sourceRoleId, targetRoleId, string.Empty, true);
    }

    private bool CreateFlow(Guid sourceRoleId, Guid targetRoleId, string label, bool isFormal)
    {
        // Flows drawn directly on the map are never marked as new.
        var flow = RENRIRENManager.Instance?.AddFlow(sourceRoleId, targetRoleId, label, isFormal, isNew: false);
        if (flow == null) return false;
        SpawnFlowView(flow);
        Debug.Log($"<color=green>[Map]</color> Flow '{flow.Label ?? "(ohne Namen)"}' ({ (isFormal ? "formal" : "informell") }) angelegt: {sourceRoleId} → {targetRoleId}.");
        return true;
    }

    /// <summary>
    /// Ein Flow wurde ausserhalb der Map angelegt oder geaendert: vorhandenen
    /// View mit neuem Label aktualisieren, sonst einen View anlegen.
    /// </summary>
    private void OnNewFlowCreationFlowChanged(Flow flow)
    {
        if (flow == null) return;

        // An existing view only gets its label updated. Its endpoints are not rebuilt.
        if (flowViews.TryGetValue(flow.Id, out var view) && view != null)
        {
            view.SetLabel(flow.Label);
            return;
        }

        SpawnFlowView(flow);
    }

    /// <summary>
    /// Eine Rolle wurde ausserhalb der Map angelegt oder geaendert:
    /// vorhandenen Knoten aktualisieren, sonst einen Knoten anlegen.
    /// </summary>
    private void OnNewFlowCreationRoleChanged(Role role)
    {
        if (role == null) return;

        if (nodes.TryGetValue(role.Id, out var view) && view != null)
        {
            view.RefreshFromData();
            return;
        }

        SpawnNode(role);
    }

    /// <summary>Flow-Label direkt aus der Map ändern.</summary>
    public void ApplyFlowRename(Guid flowId, string newLabel)
    {
        RENRIRENManager.Instance?.SetFlowLabel(flowId, newLabel);

        if (flowViews.TryGetValue(flowId, out var view) && view != null)
            view.SetLabel(newLabel);
    }

    /// <summary>
    /// Loescht einen Flow samt seinem View und seinen Daten.
    /// </summary>
    public void RemoveFlowView(Guid flowId)
    {
        if (flowViews.TryGetValue(flowId, out var view) && view != null)
            Destroy(view.gameObject);
        // Remove returns false for an untracked id, and then the lanes are left as they are.
        if (flowViews.Remove(flowId))
            RefreshFlowLanes();
        // The flow data is removed even when no view exists.
        RENRIRENManager.Instance?.RemoveFlow(flowId);
    }

    /// <summary>Vorschau-Pfeil ohne Zielknoten wieder entfernen.</summary>
    public void CancelFlowCreation()
    {
        if (previewFlow != null)
            Destroy(previewFlow.gameObject);

        previewFlow = null;
        previewSourceRoleId = Guid.Empty;
    }

    void Update()
    {
        // Knoten-Taps schließen die Flow-Erstellung im selben Frame ab
        // (TryCompleteFlow). Erst nach allen UI-Callbacks (WaitForEndOfFrame)
        // prüfen, ob der Klick verarbeitet wurde; sonst wurde ins Leere
        // geklickt und die Erstellung wird abgebrochen.
        if (IsLinking && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)))
            StartCoroutine(CancelUnlessClickWasHandled());
    }

    /// <summary>
    /// Runs for every click while linking. The handlers that count as handling the click stamp
    /// lastFlowInteractionFrame with the current frame, and this coroutine compares against that
    /// stamp.
    /// </summary>
    private IEnumerator CancelUnlessClickWasHandled()
    {
        // The frame has to be captured before the yield, because Time.frameCount must still be the
        // click frame when it is compared.
        int clickFrame = Time.frameCount;
        // The wait lets the UI event handlers of the same frame, such as node taps, run before the
        // check.
        yield return new WaitForEndOfFrame();
        if (IsLinking && lastFlowInteractionFrame != clickFrame)
            CancelFlowCreation();
    }

    /// <summary>Liefert die Map-Position eines Knotens (z.B. für Flow-Rendering).</summary>
    public Vector2? GetNodeMapPosition(Guid roleId)
    {
        // anchoredPosition is in content coordinates, the same space that ScreenToMapPosition
        // returns.
        if (nodes.TryGetValue(roleId, out var v) && v != null)
            return v.RectTransform.anchoredPosition;
        return null;
    }

    /// <summary>Liefert die lokalen Attach-Rects eines Knotens, wenn vorhanden.</summary>
    public IReadOnlyList<Rect> GetNodeLocalAttachRects(Guid roleId)
    {
        if (nodes.TryGetValue(roleId, out var v) && v != null)
            return v.LocalAttachRects;
        return null;
    }

    /// <summary>Sucht den Collab mit der Id in der aktuellen Tool-Instanz.</summary>
    public Collab GetCollab(Guid collabId)
    {
        var session = ToolSessionData.Instance;
        if (session == null) return null;
        return session.Collabs?.FirstOrDefault(c => c.Id == collabId);
    }

    /// <summary>Liefert die Knotenfarbe zu einem MaterialName (sonst die Fallback-Farbe).</summary>
    public Color GetColorForMaterial(string materialName)
    {
        // A null or empty name always gets the fallback colour.
        if (string.IsNullOrEmpty(materialName))
            return fallbackColor;

        foreach (var mapping in collabColors)
        {
            // Matching ignores case. The first matching entry wins, and later duplicates are
            // ignored.
            if (string.Equals(mapping.materialName, materialName, StringComparison.OrdinalIgnoreCase))
                return mapping.color;
        }
        return fallbackColor;
    }
}

using System.Linq;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Verwaltet die aktuell geladene RENRIREN (Wertnetz) für die laufende Session.
///
/// Eine Session hält eine Liste von VNAs (FullToolInstanceDto.VNAs). Da das Tool nur eine
/// RENRIREN pro Session nutzt, wird die erste in <see cref="currentRenriren"/> gehalten. Von dort
/// baut sie <c>CurrentMap</c> (Rollen + Wertflüsse, mit 2D-Position pro Rolle) und ihre
/// <c>CurrentExchangeAnalysis</c> (Wertquellen/-senken) auf. Beides wird im lokalen
/// Zwischenspeicher-Objekt bearbeitet und per <see cref="SaveMapAsync"/> gespeichert.
/// </summary>
public class RENRIRENManager : MonoBehaviour
{
    /// <summary>
    /// Singleton: the first Awake keeps the instance, and later ones destroy their whole
    /// GameObject.
    /// </summary>
    public static RENRIRENManager Instance { get; private set; }

    /// <summary>Das zwischengespeicherte RENRIREN-Objekt (inkl. Map und Wertquellen/-senken) dieser Session.</summary>
    [Header("Current State")]
    public FullRenrirenDto currentRenriren;
    public bool isLoaded = false;

    /// <summary>Shortcut auf <c>currentRenriren.HoloMap</c> (null bis geladen).</summary>
    public FullHoloMapDto CurrentMap => currentRenriren?.HoloMap;

    /// <summary>Shortcut auf <c>currentRenriren.ExchangeAnalysis</c> (null bis geladen/angelegt).</summary>
    public FullExchangeAnalysisDto CurrentExchangeAnalysis
    {
        get
        {
            if (currentRenriren == null)
                return null;
            // Reading this property creates an empty local analysis with Guid.Empty as Id if none
            // exists. Such an object cannot be saved until EnsureExchangeAnalysisAsync gives it a
            // server Id.
            return currentRenriren.ExchangeAnalysis ??= new FullExchangeAnalysisDto();
        }
    }

    /// <summary>
    /// Textfeld im RENRIREN-Canvas, das die Question der aktuellen Tagebuchseite anzeigt.
    /// </summary>
    [Header("UI")]
    [SerializeField]
    [Tooltip("Textfeld im RENRIREN-Canvas, das die Question der aktuellen Tagebuchseite anzeigt.")]
    private TMP_Text questionText;

    /// <summary>Die Question der aktuellen Tagebuchseite, oder leer.</summary>
    public string CurrentQuestion
    {
        get
        {
            var session = ToolSessionData.Instance;
            var pages = session?.Diary?.Pages;
            if (pages == null || pages.Count == 0)
                return string.Empty;

            // An index outside the page range is clamped. For example, index 5 with 3 pages reads
            // page 2, and -1 reads page 0.
            int index = Mathf.Clamp(session.CurrentDiaryPageIndex, 0, pages.Count - 1);
            return pages[index].Question ?? string.Empty;
        }
    }

    /// <summary>Aktualisiert das Question-Textfeld im RENRIREN-Canvas (oder tut nichts, wenn keines zugewiesen ist).</summary>
    public void RefreshQuestion()
    {
        if (questionText != null)
            questionText.text = CurrentQuestion;
    }

    /// <summary>
    /// Each dirty flag covers one server object, so SaveMapAsync uploads only what has changed.
    /// </summary>
    private bool isDirty = false;
    private bool isExchangeDirty = false;
    private bool isImpactDirty = false;
    private bool isInnovationDirty = false;
    private bool isNewFlowCreationDirty = false;
    private bool isSaving = false;
    
    /// <summary>Feld-Index im TableRowFilled-Wert-Dictionary des Fragebogens „Neue Wertflüsse/Rollen", der die Id des angelegten Wertflusses ablegt. Liegt außerhalb der Fragen- und Freitext-Indizes, kollidiert also nicht damit.</summary>
    private const int NewFlowCreationCreatedFlowValueIndex = 200;
    /// <summary>Siehe <see cref="NewFlowCreationCreatedFlowValueIndex"/>, Gegenstück für die neu angelegte Rolle.</summary>
    private const int NewFlowCreationCreatedRoleValueIndex = 201;
    /// <summary>Mindestabstand (Weltkoordinaten der Map), den eine neu hinzugefügte Rolle zu bestehenden Rollen einhält.</summary>
    private const float NewRoleMinSpacing = 180f;
    /// <summary>Mindestabstand zwischen einer neu hinzugefügten Rolle und einem bestehenden Wertstrom (eine Linie auf der Map), damit sich die Rolle nicht mit der Linie überlappt.</summary>
    private const float NewRoleFlowClearance = 110f;

    /// <summary>Feste Frage-Id der Reflexionsfrage in der Wertaustauschanalyse.</summary>
    public const int ReflectionQuestionId = 0;
    /// <summary>Offset der Freitext-Antwort gegenüber der Rating-Antwort im Wert-Dictionary der Wirkungsanalyse.</summary>
    private const int ImpactAnswerTextOffset = 100;
    /// <summary>Offset der Freitext-Antwort gegenüber der Rating-Antwort in der Innovationsanalyse.</summary>
    private const int InnovationAnswerTextOffset = 100;
    /// <summary>Offset der Freitext-Antwort gegenüber der Rating-Antwort im Fragebogen „Neue Wertflüsse/Rollen".</summary>
    private const int NewFlowCreationAnswerTextOffset = 100;

    /// <summary>Fires, when the map has loaded and is ready to be displayed.</summary>
    public static event Action<FullHoloMapDto> MapLoaded;

    /// <summary>Fired whenever your avatar is placed on or removed from the map.</summary>
    public static event Action YouPlacedOrRemoved;

    /// <summary>Fires whenever the stored exchange analysis (sources/sinks) changes — either because the server-side objects were just (re)created or because membership changed — so UI renderers can redraw their lists.</summary>
    public static event Action ExchangeAnalysisChanged;

    /// <summary>True, once your avatar has been placed as a role on the map (only possible once per session — enforced in <see cref="AddYouToMap"/>).</summary>
    public bool HasYouRole => CurrentMap?.Roles?.Any(r => r.IsYou) == true;

    /// <summary>Id of the role representing your own avatar, or <see cref="Guid.Empty"/> if not placed yet.</summary>
    public Guid YouRoleId => CurrentMap?.Roles?.FirstOrDefault(r => r.IsYou)?.Id ?? Guid.Empty;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            return;
        }
        Destroy(gameObject);
    }

    /// <summary>
    /// Stellt sicher, dass die erste RENRIREN der aktuellen Session im Zwischenspeicher-Objekt liegt,
    /// legt sie ggf. serverseitig an. Holt bzw. legt danach auch die zugehörigen Analysen an.
    /// Rückgabe: die RENRIREN-Map, oder null bei Fehler.
    /// </summary>
    public async Task<FullHoloMapDto> EnsureRenrirenLoadedAsync()
    {
        var session = ToolSessionData.Instance;
        if (session == null)
        {
            Debug.LogError("[RENRIRENManager] Keine aktive Session – RENRIREN kann nicht geladen werden.");
            return null;
        }

        // A second call after a successful load returns the cached map without any server call.
        if (isLoaded && CurrentMap != null)
            return CurrentMap;

        // Bestehende RENRIREN aus der Session übernehmen (z.B. Wiedereinstieg)
        var existing = session.VNAs?.FirstOrDefault(v => v.HoloMap != null);
        // Only the first VNA that already has a HoloMap is used. VNAs without a map are ignored.
        if (existing != null)
        {
            currentRenriren = existing;
            isLoaded = true;
            Debug.Log($"<color=cyan>[RENRIRENManager]</color> Bestehende RENRIREN geladen: {currentRenriren.Id} " +
                      $"({CurrentMap.Roles?.Count ?? 0} Rollen auf der Map, " +
                      $"{currentRenriren.ExchangeAnalysis?.Sources?.Count ?? 0} Quellen / " +
                      $"{currentRenriren.ExchangeAnalysis?.Sinks?.Count ?? 0} Senken)");
            // MapLoaded fires before the analyses are ensured. Listeners that need the exchange
            // analysis react to ExchangeAnalysisChanged instead.
            MapLoaded?.Invoke(CurrentMap);
            // Fehlende Analysen der bestehenden RENRIREN holen bzw. nachziehen
            await EnsureExchangeAnalysisAsync();
            await EnsureImpactAnalysisAsync();
            await EnsureInnovationAnalysisAsync();
            await EnsureNewFlowCreationAnalysisAsync();
            return CurrentMap;
        }

        // Keine RENRIREN vorhanden → neue serverseitig anlegen (inkl. noch leerer Map und Wertaustauschanalyse)
        Debug.Log("<color=orange>[RENRIRENManager]</color> Keine RENRIREN vorhanden – lege neue an...");
        var created = await ApiService.Instance.CreateRenrirenAsync(session.Id);
        if (created == null)
        {
            Debug.LogError("[RENRIRENManager] RENRIREN konnte nicht angelegt werden.");
            return null;
        }
        // Only the server Ids are taken over. If no exchange-analysis Id came back,
        // ExchangeAnalysis stays null and EnsureExchangeAnalysisAsync creates it next.
        currentRenriren = new FullRenrirenDto
        {
            Id = created.Id,
            HoloMap = new FullHoloMapDto
            {
                Id = created.HoloMapId,
                OwnerId = BaseApiClient.Instance.CurrentUserId,
                Roles = new List<Role>(),
                Flows = new List<Flow>()
            },
            ExchangeAnalysis = created.ExchangeAnalysisId != Guid.Empty
                ? new FullExchangeAnalysisDto { Id = created.ExchangeAnalysisId }
                : null
        };
        // Adding the new entry to the session lets a later reload find it through VNAs.
        session.VNAs ??= new List<FullRenrirenDto>();
        session.VNAs.Add(currentRenriren);
        isLoaded = true;
        MapLoaded?.Invoke(CurrentMap);
        await EnsureExchangeAnalysisAsync();
        await EnsureImpactAnalysisAsync();
        await EnsureInnovationAnalysisAsync();
        await EnsureNewFlowCreationAnalysisAsync();
        return CurrentMap;
    }

    /// <summary>
    /// Legt die <c>ExchangeAnalysis</c>-Instanz serverseitig an und hält ihre Id am Zwischenspeicher-Objekt, falls noch keine vorhanden ist.
    /// </summary>
    private async Task EnsureExchangeAnalysisAsync()
    {
        if (currentRenriren == null)
            return;
        // An analysis with Guid.Empty as Id counts as missing, which covers the placeholder
        // created by the CurrentExchangeAnalysis getter.
        if (currentRenriren.ExchangeAnalysis != null && currentRenriren.ExchangeAnalysis.Id != Guid.Empty)
            return;

        var analysis = await ApiService.Instance.CreateExchangeAnalysisAsync(currentRenriren.Id);
        if (analysis == null)
        {
            Debug.LogError("[RENRIRENManager] Wertaustauschanalyse konnte nicht angelegt werden – Quellen/Senken lassen sich in dieser Sitzung nicht speichern.");
            return;
        }

        // This replaces the whole local object. Only the Id comes from the server here.
        currentRenriren.ExchangeAnalysis = new FullExchangeAnalysisDto { Id = analysis.Id };
        ExchangeAnalysisChanged?.Invoke();
    }

    /// <summary>
    /// Legt die <c>ImpactAnalysis</c>-Instanz serverseitig an und hält sie am Zwischenspeicher-Objekt, falls noch keine vorhanden ist.
    /// </summary>
    private async Task EnsureImpactAnalysisAsync()
    {
        if (currentRenriren == null)
            return;
        if (currentRenriren.ImpactAnalysis != null && currentRenriren.ImpactAnalysis.Id != Guid.Empty)
            return;

        var analysis = await ApiService.Instance.CreateImpactAnalysisAsync(currentRenriren.Id);
        if (analysis == null)
        {
            Debug.LogError("[RENRIRENManager] Wirkungsanalyse konnte nicht angelegt werden – Antworten auf den Fragebogen lassen sich in dieser Sitzung nicht speichern.");
            return;
        }

        currentRenriren.ImpactAnalysis = analysis;
    }

    /// <summary>
    /// Legt die <c>ValueCreationAnalysis</c>-Instanz (Innovationsanalyse) serverseitig an und hält sie am Zwischenspeicher-Objekt, falls noch keine vorhanden ist.
    /// </summary>
    private async Task EnsureInnovationAnalysisAsync()
    {
        if (currentRenriren == null)
            return;
        if (currentRenriren.ValueCreationAnalysis != null && currentRenriren.ValueCreationAnalysis.Id != Guid.Empty)
            return;

        var analysis = await ApiService.Instance.CreateValueCreationAnalysisAsync(currentRenriren.Id);
        if (analysis == null)
        {
            Debug.LogError("[RENRIRENManager] Innovationsanalyse konnte nicht angelegt werden – Antworten auf den Fragebogen lassen sich in dieser Sitzung nicht speichern.");
            return;
        }

        currentRenriren.ValueCreationAnalysis = analysis;
    }

    /// <summary>Analog zu <see cref="EnsureInnovationAnalysisAsync"/>, für den Fragebogen „Neue Wertflüsse/Rollen".</summary>
    private async Task EnsureNewFlowCreationAnalysisAsync()
    {
        if (currentRenriren == null)
            return;
        if (currentRenriren.NewFlowCreationAnalysis != null && currentRenriren.NewFlowCreationAnalysis.Id != Guid.Empty)
            return;

        var analysis = await ApiService.Instance.CreateNewFlowCreationAnalysisAsync(currentRenriren.Id);
        if (analysis == null)
        {
            Debug.LogError("[RENRIRENManager] Fragebogen 'Neue Wertflüsse/Rollen' konnte nicht angelegt werden – Antworten lassen sich in dieser Sitzung nicht speichern.");
            return;
        }

        currentRenriren.NewFlowCreationAnalysis = analysis;
    }

    /// <summary>
    /// Legt eine Kollaboration als neue Rolle auf der aktuellen Map ab und gibt sie zurueck.
    /// <paramref name="description"/> ist der Freitext-Kommentar zu dieser Rolle und wird direkt mit angelegt.
    /// Die Rolle erscheint sofort in <c>CurrentMap.Roles</c>, gespeichert wird beim naechsten <see cref="SaveMapAsync"/>.
    /// </summary>
    public Role AddCollabToMap(Collab collab, Vector2 mapPosition, string description)
    {
        // Returns null without a loaded map or without a collab. Roles must be non-null here, and
        // new maps start with an empty list.
        if (CurrentMap == null || collab == null)
            return null;

        var role = new Role
        {
            Id = Guid.NewGuid(),
            OwnerId = BaseApiClient.Instance.CurrentUserId,
            CollabId = collab.Id,
            Name = collab.Name,
            Description = description,
            MapX = mapPosition.x,
            MapY = mapPosition.y
        };
        CurrentMap.Roles.Add(role);
        MarkDirty();
        return role;
    }

    /// <summary>
    /// Legt deinen eigenen Avatar als besondere Rolle auf der Map ab (nur einmal pro Session erlaubt).
    /// </summary>
    public Role AddYouToMap(Vector2 mapPosition, string description)
    {
        // Checking HasYouRole is what limits the avatar role to once per session.
        if (CurrentMap == null || HasYouRole)
            return null;

        var role = new Role
        {
            Id = Guid.NewGuid(),
            OwnerId = BaseApiClient.Instance.CurrentUserId,
            CollabId = Guid.Empty,
            IsYou = true,
            Name = "You",
            Description = description,
            MapX = mapPosition.x,
            MapY = mapPosition.y
        };
        CurrentMap.Roles.Add(role);
        MarkDirty();
        // Only the avatar role raises this event. Collab roles only mark the map dirty.
        YouPlacedOrRemoved?.Invoke();
        return role;
    }

    /// <summary>Aktualisiert die gespeicherte 2D-Position einer Rolle (z.B. nach einem Drag). Teil der nächsten Map-Speicherung.</summary>
    public void UpdateRolePosition(Guid roleId, Vector2 mapPosition)
    {
        var role = CurrentMap?.Roles.FirstOrDefault(r => r.Id == roleId);
        if (role == null)
            return;

        role.MapX = mapPosition.x;
        role.MapY = mapPosition.y;
        MarkDirty();
    }

    /// <summary>Setzt die Beschreibung einer Rolle direkt. Teil der naechsten Map-Speicherung.</summary>
    public void SetRoleDescription(Guid roleId, string description)
    {
        var role = CurrentMap?.Roles.FirstOrDefault(r => r.Id == roleId);
        if (role == null)
            return;

        role.Description = description ?? string.Empty;
        MarkDirty();
    }

    /// <summary>Entfernt eine Rolle inkl. aller Wertflüsse, die sie als Sender/Empfänger nutzen, sowie ihrer ggf. vorhandenen Eintraege in der Wertquellen/-senken-Liste. Gespeichert wird beim naechsten <see cref="SaveMapAsync"/>.</summary>
    public void RemoveRole(Guid roleId)
    {
        if (CurrentMap?.Roles == null)
            return;

        // The role is looked up before RemoveAll so that IsYou can still be checked afterwards.
        var removed = CurrentMap.Roles.FirstOrDefault(r => r.Id == roleId);
        int removedRoles = CurrentMap.Roles.RemoveAll(r => r.Id == roleId);
        int removedFlows = CurrentMap.Flows?.RemoveAll(f => f.FromRoleId == roleId || f.ToRoleId == roleId) ?? 0;
        // The exchange cleanup runs even if no matching role was found, and it raises its own
        // event and dirty flag.
        RemoveRoleFromExchangeCompletely(roleId);

        if (removedRoles > 0 || removedFlows > 0)
        {
            MarkDirty();
            if (removed != null && removed.IsYou)
                YouPlacedOrRemoved?.Invoke();
        }
    }

    /// <summary>Aktuelles Label eines Wertflusses (oder leer).</summary>
    public string GetFlowLabel(Guid flowId)
        => CurrentMap?.Flows?.FirstOrDefault(f => f.Id == flowId)?.Label ?? string.Empty;

    /// <summary>
    /// Ergänzt einen neuen Wertfluss zwischen zwei Rollen.
    /// Gibt null zurueck, wenn keine Map geladen ist, eine der übergebenen Ids leer ist, auf sich selbst zeigt, oder eine der Rollen nicht (mehr) auf der Map existiert.
    /// <paramref name="isNew"/> markiert den Wertfluss als vom Fragebogen „Neue Wertflüsse/Rollen" angelegt (<see cref="Flow.IsNew"/>).
    /// </summary>
    public Flow AddFlow(Guid fromRoleId, Guid toRoleId, string label, bool isFormal, bool isNew = false)
    {
        if (CurrentMap == null)
            return null;
        // Self-loops and empty Ids are rejected, and both roles must already be on the map.
        if (fromRoleId == Guid.Empty || toRoleId == Guid.Empty || fromRoleId == toRoleId)
            return null;
        if (CurrentMap.Roles?.Any(r => r.Id == fromRoleId) != true || CurrentMap.Roles?.Any(r => r.Id == toRoleId) != true)
            return null;

        CurrentMap.Flows ??= new List<Flow>();

        // A whitespace-only label is stored as null, not as an empty string. isFormal is stored as
        // IsTangible.
        var flow = new Flow
        {
            Id = Guid.NewGuid(),
            OwnerId = BaseApiClient.Instance.CurrentUserId,
            FromRoleId = fromRoleId,
            ToRoleId = toRoleId,
            Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
            IsTangible = isFormal,
            IsNew = isNew
        };
        CurrentMap.Flows.Add(flow);
        MarkDirty();
        return flow;
    }

    /// <summary>Fired, whenever <see cref="ApplyNewFlowCreationFlowName"/> created a new Wertfluss or changed its label.</summary>
    public static event Action<Flow> NewFlowCreationFlowChanged;

    /// <summary>
    /// Creates the new Wertfluss (your avatar -> the target role of the trigger flow) on the first call, or updates its label afterwards, so repeated calls don't pile up new Wertflüsse. Does nothing if the map or your avatar isn't ready yet.
    /// </summary>
    public void ApplyNewFlowCreationFlowName(Guid triggerFlowId, string flowName)
    {
        if (CurrentMap == null || triggerFlowId == Guid.Empty)
            return;
        if (string.IsNullOrWhiteSpace(flowName))
            return;
        var triggerFlow = CurrentMap.Flows?.FirstOrDefault(f => f.Id == triggerFlowId);
        var youId = YouRoleId;
        if (triggerFlow == null || youId == Guid.Empty)
            return;

        // The row is created on the first call. The questionnaire flag is set only once a flow has
        // actually been created.
        var row = GetOrCreateNewFlowCreationRow(triggerFlowId);
        if (row == null)
            return;
        row.Values ??= new Dictionary<int, string>();
        string name = flowName.Trim();
        // The stored Id is reused only if it parses and the flow still exists. If the flow was
        // deleted, a new one is created and the stored Id is overwritten.
        if (row.Values.TryGetValue(NewFlowCreationCreatedFlowValueIndex, out string existingFlowIdText) &&
            Guid.TryParse(existingFlowIdText, out var existingFlowId) &&
            CurrentMap.Flows?.FirstOrDefault(f => f.Id == existingFlowId) is Flow existingFlow)
        {
            // An unchanged name causes neither a dirty flag nor an event.
            if (existingFlow.Label == name)
                return;
            existingFlow.Label = name;
            MarkDirty();
            NewFlowCreationFlowChanged?.Invoke(existingFlow);
            return;
        }
        // The new flow always runs from your avatar to the trigger flow's receiving role and is
        // always formal.
        var flow = AddFlow(youId, triggerFlow.ToRoleId, name, true, isNew: true);
        if (flow == null)
            return;
        // AddFlow already set isDirty for the map, and this row change sets the questionnaire
        // flag, so both are saved. Key 200 stays clear of rating keys (below 100) and text keys
        // (100 + question index).
        row.Values[NewFlowCreationCreatedFlowValueIndex] = flow.Id.ToString();
        isNewFlowCreationDirty = true;
        NewFlowCreationFlowChanged?.Invoke(flow);
    }
    
    /// <summary>Fired, whenever <see cref="ApplyNewFlowCreationRoleName"/> created a new role or changed its name.</summary>
    public static event Action<Role> NewFlowCreationRoleChanged;
    
    /// <summary>
    /// Analog zu <see cref="ApplyNewFlowCreationFlowName"/>, nur für eine neue Rolle: beim ersten Aufruf wird sie an einer freien Stelle der Map angelegt, danach nur noch umbenannt.
    /// </summary>
    public void ApplyNewFlowCreationRoleName(Guid triggerFlowId, string roleName)
    {
        if (CurrentMap == null || triggerFlowId == Guid.Empty)
            return;
        if (string.IsNullOrWhiteSpace(roleName))
            return;

        var row = GetOrCreateNewFlowCreationRow(triggerFlowId);
        if (row == null)
            return;

        row.Values ??= new Dictionary<int, string>();
        string name = roleName.Trim();
        // Same reuse rule as for flows: the stored role Id must parse and still exist on the map,
        // or else a new role is created.
        if (row.Values.TryGetValue(NewFlowCreationCreatedRoleValueIndex, out string existingRoleIdText) &&
            Guid.TryParse(existingRoleIdText, out var existingRoleId) &&
            CurrentMap.Roles?.FirstOrDefault(r => r.Id == existingRoleId) is Role existingRole)
        {
            if (existingRole.Name == name)
                return;
            existingRole.Name = name;
            // Beschreibung wird direkt mit dem Namen gespiegelt
            existingRole.Description = name;
            MarkDirty();
            NewFlowCreationRoleChanged?.Invoke(existingRole);
            return;
        }
        // The new role is placed next to your avatar role. Without an avatar role it is placed
        // next to (0,0).
        var role = AddCustomRole(name);
        if (role == null)
            return;
        row.Values[NewFlowCreationCreatedRoleValueIndex] = role.Id.ToString();
        isNewFlowCreationDirty = true;
        NewFlowCreationRoleChanged?.Invoke(role);
    }

    /// <summary>
    /// Legt eine freie, nicht an eine Kollaboration gebundene Rolle an.
    /// Sie wird in der Nähe deiner eigenen Rolle an einer freien Stelle ohne Rollen- und Wertfluss-Ueberlappung abgelegt (<see cref="FindFreeMapPosition"/>).
    /// </summary>
    private Role AddCustomRole(string name)
    {
        if (CurrentMap == null)
            return null;

        var youRole = CurrentMap.Roles?.FirstOrDefault(r => r.IsYou);
        var origin = youRole != null ? new Vector2(youRole.MapX, youRole.MapY) : Vector2.zero;
        var position = FindFreeMapPosition(origin);

        // TintColor is a random hue with saturation 0.55–0.85 and value 0.85–1, written as "#"
        // plus six hex digits without alpha.
        var role = new Role
        {
            Id = Guid.NewGuid(),
            OwnerId = BaseApiClient.Instance.CurrentUserId,
            CollabId = Guid.Empty,
            Name = name,
            Description = name,          // Beschreibung wird direkt mit dem Namen gespiegelt
            MapX = position.x,
            MapY = position.y,
            TintColor = "#" + ColorUtility.ToHtmlStringRGB(UnityEngine.Random.ColorHSV(0f, 1f, 0.55f, 0.85f, 0.85f, 1f))
        };
        CurrentMap.Roles.Add(role);
        MarkDirty();
        return role;
    }

    /// <summary>
    /// Sucht eine freie Map-Position für eine neu angelegte Rolle: startet bei <paramref name="origin"/> und sucht auf wachsenden Ringen darum, bis eine Stelle weder von einer bestehenden Rolle noch von einem Wertfluss (s. <see cref="NewRoleFlowClearance"/>) belegt ist.
    /// </summary>
    private Vector2 FindFreeMapPosition(Vector2 origin)
    {
        var roles = CurrentMap?.Roles;
        var flows = CurrentMap?.Flows;
        // On an empty map, or when the origin itself is free, the origin is used directly.
        if (roles == null || roles.Count == 0 || IsMapPositionFree(origin, roles, flows))
            return origin;

        // Ring r has radius r × 180 and r × 6 evenly spaced candidates. Ring 1 gives 6 points at
        // 180 units, 60° apart. Ring 2 gives 12 points at 360 units, 30° apart. The search stops
        // at ring 40, radius 7200.
        for (int ring = 1; ring <= 40; ring++)
        {
            float distance = ring * NewRoleMinSpacing;
            int count = Mathf.Max(6, ring * 6);
            for (int i = 0; i < count; i++)
            {
                float angle = (360f / count) * i * Mathf.Deg2Rad;
                var candidate = origin + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                if (IsMapPositionFree(candidate, roles, flows))
                    return candidate;
            }
        }

        // If no ring has a free spot, this position is returned without being checked.
        return origin + new Vector2(NewRoleMinSpacing, 0f);
    }

    /// <summary>
    /// Prüft, ob eine Position weder näher als <see cref="NewRoleMinSpacing"/> an einer bestehenden Rolle, noch näher als <see cref="NewRoleFlowClearance"/> an einem bestehenden Wertfluss (also einer Linie auf der Map) liegt.
    /// </summary>
    private static bool IsMapPositionFree(Vector2 candidate, List<Role> roles, List<Flow> flows)
    {
        foreach (var role in roles)
        {
            // The comparison is strict, so a distance of exactly 180 counts as free.
            if (Vector2.Distance(candidate, new Vector2(role.MapX, role.MapY)) < NewRoleMinSpacing)
                return false;
        }

        if (flows != null)
        {
            foreach (var flow in flows)
            {
                var from = roles.FirstOrDefault(r => r.Id == flow.FromRoleId);
                var to = roles.FirstOrDefault(r => r.Id == flow.ToRoleId);
                // Flows whose sender or receiver is no longer on the map are ignored for spacing.
                if (from == null || to == null)
                    continue;
                if (DistanceToSegment(candidate, new Vector2(from.MapX, from.MapY), new Vector2(to.MapX, to.MapY)) < NewRoleFlowClearance)
                    return false;
            }
        }

        return true;
    }

    /// <summary>Kürzester euklidischer Abstand zwischen einem Punkt und der Strecke <paramref name="a"/>–<paramref name="b"/>.</summary>
    private static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        float lengthSqr = ab.sqrMagnitude;
        // A flow whose endpoints coincide is treated as a single point.
        if (lengthSqr <= 0.0001f)
            return Vector2.Distance(point, a);

        // t is clamped to the segment ends. For example, a = (0,0), b = (100,0) and point (150,50)
        // give t = 1.5, clamped to 1, so the distance to (100,0) is about 70.7.
        float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / lengthSqr);
        var projection = a + ab * t;
        return Vector2.Distance(point, projection);
    }

    /// <summary>Aktualisiert das Label eines Wertflusses. Teil der naechsten Map-Speicherung.</summary>
    public void SetFlowLabel(Guid flowId, string label)
    {
        var flow = CurrentMap?.Flows?.FirstOrDefault(f => f.Id == flowId);
        if (flow == null)
            return;

        flow.Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
        MarkDirty();
    }

    /// <summary>Wertfluss entfernen.</summary>
    public void RemoveFlow(Guid flowId)
    {
        if (CurrentMap?.Flows == null)
            return;

        if (CurrentMap.Flows.RemoveAll(f => f.Id == flowId) > 0)
            MarkDirty();
    }

    /// <summary>Prüft, ob eine Rolle bereits als Quelle/Senke in der gespeicherten Wertaustauschanalyse steht.</summary>
    public bool IsRoleInExchange(Guid roleId, bool isSource)
    {
        var analysis = currentRenriren?.ExchangeAnalysis;
        if (analysis == null)
            return false;
        // Sources and Sinks are expected to be non-null lists here.
        return (isSource ? analysis.Sources : analysis.Sinks).Any(r => r.Id == roleId);
    }

    /// <summary>
    /// Nimmt eine Rolle als Quelle oder Senke in die Wertaustauschanalyse auf (optional mit Begründung). Gibt false zurueck, wenn die Rolle nicht (mehr) auf der Map existiert oder schon enthalten ist.
    /// </summary>
    public bool AssignRoleToExchange(Guid roleId, bool isSource, string reason = null)
    {
        // Going through the property creates a local placeholder if needed, so assignments work
        // before a server Id exists. Saving them still needs the Id.
        var analysis = CurrentExchangeAnalysis;
        if (analysis == null)
            return false;

        var role = CurrentMap?.Roles?.FirstOrDefault(r => r.Id == roleId);
        if (role == null)
            return false;

        var list = isSource ? analysis.Sources : analysis.Sinks;
        // Duplicates are rejected per list only, so a role can be both a source and a sink.
        if (list.Any(r => r.Id == roleId))
            return false;

        // The map's own role instance is stored, which keeps the Id comparisons within one object
        // graph.
        list.Add(role);
        SetExchangeReason(analysis, roleId, isSource, reason);
        isExchangeDirty = true;
        ExchangeAnalysisChanged?.Invoke();
        return true;
    }

    /// <summary>Liest die gespeicherte Begründung einer Rolle als Quelle bzw. Senke (leer, falls keine vorhanden).</summary>
    public string GetExchangeReason(Guid roleId, bool isSource)
    {
        var analysis = currentRenriren?.ExchangeAnalysis;
        if (analysis == null)
            return string.Empty;
        var reasons = isSource ? analysis.SourceReasons : analysis.SinkReasons;
        if (reasons == null)
            return string.Empty;
        // Reasons are keyed by the role Id's string form, the same key SetExchangeReason writes.
        return reasons.TryGetValue(roleId.ToString(), out var reason) ? reason : string.Empty;
    }

    /// <summary>
    /// Liest die Antwort auf eine feste Frage aus der gespeicherten Wertaustauschanalyse (leer, falls noch keine vorhanden).
    /// </summary>
    public string GetQuestionAnswer(int questionId)
    {
        var answers = currentRenriren?.ExchangeAnalysis?.QuestionAnswers;
        return answers != null && answers.TryGetValue(questionId, out var answer) ? answer : string.Empty;
    }

    /// <summary>Setzt/entfernt die gespeicherte Antwort auf eine feste Frage der Wertaustauschanalyse (leer = Eintrag entfernen).</summary>
    public void SetQuestionAnswer(int questionId, string answer)
    {
        var analysis = CurrentExchangeAnalysis;
        if (analysis == null)
            return;

        analysis.QuestionAnswers ??= new Dictionary<int, string>();
        // A blank answer removes the entry instead of storing an empty string.
        if (string.IsNullOrWhiteSpace(answer))
            analysis.QuestionAnswers.Remove(questionId);
        else
            analysis.QuestionAnswers[questionId] = answer.Trim();

        isExchangeDirty = true;
        ExchangeAnalysisChanged?.Invoke();
    }

    /// <summary>Nimmt eine Rolle wieder aus der Wertquellen- bzw. Wertsenken-Liste.</summary>
    public void RemoveRoleFromExchange(Guid roleId, bool fromSource)
    {
        var analysis = CurrentExchangeAnalysis;
        if (analysis == null)
            return;
        var list = fromSource ? analysis.Sources : analysis.Sinks;
        if (list.RemoveAll(r => r.Id == roleId) > 0)
        {
            // The reason is cleared only if the role was actually in that list.
            SetExchangeReason(analysis, roleId, fromSource, null);
            isExchangeDirty = true;
            ExchangeAnalysisChanged?.Invoke();
        }
    }
    
    /// <summary>Nimmt eine Rolle ueberall aus der Wertaustauschanalyse (wenn eine Rolle gelöscht wird).</summary>
    private void RemoveRoleFromExchangeCompletely(Guid roleId)
    {
        var analysis = currentRenriren?.ExchangeAnalysis;
        if (analysis == null)
            return;
        // The role is removed from both lists, and both reasons are cleared if either list held
        // it.
        int removedSources = analysis.Sources.RemoveAll(r => r.Id == roleId);
        int removedSinks = analysis.Sinks.RemoveAll(r => r.Id == roleId);
        if (removedSources + removedSinks > 0)
        {
            SetExchangeReason(analysis, roleId, true, null);
            SetExchangeReason(analysis, roleId, false, null);
            isExchangeDirty = true;
            ExchangeAnalysisChanged?.Invoke();
        }
    }

    private static void SetExchangeReason(FullExchangeAnalysisDto analysis, Guid roleId, bool isSource, string reason)
    {
        // Whichever reason dictionary is missing is created first, so dict below is never null.
        if (isSource)
            analysis.SourceReasons ??= new Dictionary<string, string>();
        else
            analysis.SinkReasons ??= new Dictionary<string, string>();

        var dict = isSource ? analysis.SourceReasons : analysis.SinkReasons;
        var key = roleId.ToString();
        if (string.IsNullOrWhiteSpace(reason))
            dict.Remove(key);
        else
            dict[key] = reason.Trim();
    }

    /// <summary>
    /// After a (re)load of the API objects, swap each stored Source/Sink role for the current instance from the freshly loaded map, so membership checks (<see cref="IsRoleInExchange"/>) compare IDs from the same object graph.
    /// </summary>
    private void RelinkExchangeRoles()
    {
        var analysis = currentRenriren?.ExchangeAnalysis;
        if (analysis == null || CurrentMap?.Roles == null)
            return;

        analysis.Sources = Relink(analysis.Sources);
        analysis.Sinks = Relink(analysis.Sinks);

        // Roles that are no longer on the map are dropped from Sources and Sinks.
        List<Role> Relink(List<Role> roles)
            => roles.Select(r => CurrentMap.Roles.FirstOrDefault(m => m.Id == r.Id))
                    .Where(r => r != null).ToList();
    }

    /// <summary>
    /// Holt eine bestehende Zeile der Wirkungsanalyse zu einem Wertfluss oder legt sie lokal an (noch nicht zum Server gespeichert, siehe <see cref="SaveMapAsync"/>). Gibt null zurueck, wenn keine RENRIREN/Analyse geladen ist oder die Id leer ist.
    /// </summary>
    public TableRowFilled GetOrCreateImpactRow(Guid flowId)
    {
        var impactAnalysis = currentRenriren?.ImpactAnalysis;
        if (impactAnalysis == null || flowId == Guid.Empty)
            return null;

        impactAnalysis.Rows ??= new List<TableRowFilled>();
        var existing = impactAnalysis.Rows.FirstOrDefault(r => r.FlowId == flowId);
        if (existing != null)
            return existing;

        // RowLabel is a snapshot of the flow label at creation time. Later label changes do not
        // update it.
        var row = new TableRowFilled
        {
            FlowId = flowId,
            RowLabel = CurrentMap?.Flows?.FirstOrDefault(f => f.Id == flowId)?.Label ?? string.Empty
        };
        impactAnalysis.Rows.Add(row);
        return row;
    }

    /// <summary>
    /// Liest den gespeicherten Bewertungs-Index (als String, nicht den Label-Text; leer, falls noch nicht beantwortet) einer Frage des Wirkungsfragebogens für einen Wertfluss.
    /// </summary>
    public string GetImpactRating(Guid flowId, int questionIndex)
    {
        var row = currentRenriren?.ImpactAnalysis?.Rows?.FirstOrDefault(r => r.FlowId == flowId);
        // A stored null value reads back as an empty string.
        return row?.Values != null && row.Values.TryGetValue(questionIndex, out var val) ? val ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Liest den gespeicherten Freitext zu einer Frage des Wirkungsfragebogens für einen Wertfluss.
    /// </summary>
    public string GetImpactText(Guid flowId, int questionIndex)
    {
        var row = currentRenriren?.ImpactAnalysis?.Rows?.FirstOrDefault(r => r.FlowId == flowId);
        return row?.Values != null && row.Values.TryGetValue(ImpactAnswerTextOffset + questionIndex, out var val) ? val ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Speichert die Antwort einer Frage des Wirkungsfragebogens zu einem Wertfluss lokal (Bewertungs-Index, vgl. <see cref="GetImpactRating"/>, plus Freitext unter dem um <see cref="ImpactAnswerTextOffset"/> versetzten Index) — persistiert erst mit der nächsten <see cref="SaveMapAsync"/>. Leere Werte werden als null abgelegt.
    /// </summary>
    public void SetImpactAnswer(Guid flowId, int questionIndex, string ratingIndex, string text)
    {
        var row = GetOrCreateImpactRow(flowId);
        if (row == null)
            return;

        row.Values ??= new Dictionary<int, string>();
        // Both keys are always written, even as null. For example, question 3 uses key 3 for the
        // rating and key 103 for the text. Question indices must stay below 100 for the two ranges
        // not to overlap.
        row.Values[questionIndex] = string.IsNullOrEmpty(ratingIndex) ? null : ratingIndex;
        row.Values[ImpactAnswerTextOffset + questionIndex] = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        isImpactDirty = true;
    }

    /// <summary>
    /// Analog zu <see cref="GetOrCreateImpactRow"/>, nur für den Innovationsanalyse-Fragebogen.
    /// </summary>
    public TableRowFilled GetOrCreateInnovationRow(Guid flowId)
    {
        var analysis = currentRenriren?.ValueCreationAnalysis;
        if (analysis == null || flowId == Guid.Empty)
            return null;

        analysis.Rows ??= new List<TableRowFilled>();
        var existing = analysis.Rows.FirstOrDefault(r => r.FlowId == flowId);
        if (existing != null)
            return existing;

        var row = new TableRowFilled
        {
            FlowId = flowId,
            RowLabel = CurrentMap?.Flows?.FirstOrDefault(f => f.Id == flowId)?.Label ?? string.Empty
        };
        analysis.Rows.Add(row);
        return row;
    }

    /// <inheritdoc cref="GetImpactRating"/>
    public string GetInnovationRating(Guid flowId, int questionIndex)
    {
        var row = currentRenriren?.ValueCreationAnalysis?.Rows?.FirstOrDefault(r => r.FlowId == flowId);
        return row?.Values != null && row.Values.TryGetValue(questionIndex, out var val) ? val ?? string.Empty : string.Empty;
    }

    /// <inheritdoc cref="GetImpactText"/>
    public string GetInnovationText(Guid flowId, int questionIndex)
    {
        var row = currentRenriren?.ValueCreationAnalysis?.Rows?.FirstOrDefault(r => r.FlowId == flowId);
        return row?.Values != null && row.Values.TryGetValue(InnovationAnswerTextOffset + questionIndex, out var val) ? val ?? string.Empty : string.Empty;
    }

    /// <inheritdoc cref="SetImpactAnswer"/>
    public void SetInnovationAnswer(Guid flowId, int questionIndex, string ratingIndex, string text)
    {
        var row = GetOrCreateInnovationRow(flowId);
        if (row == null)
            return;

        row.Values ??= new Dictionary<int, string>();
        row.Values[questionIndex] = string.IsNullOrEmpty(ratingIndex) ? null : ratingIndex;
        row.Values[InnovationAnswerTextOffset + questionIndex] = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        isInnovationDirty = true;
    }

    /// <summary>
    /// Analog zu <see cref="GetOrCreateInnovationRow"/>, nur für den Fragebogen „Neue Wertflüsse/Rollen".
    /// </summary>
    public TableRowFilled GetOrCreateNewFlowCreationRow(Guid flowId)
    {
        var analysis = currentRenriren?.NewFlowCreationAnalysis;
        if (analysis == null || flowId == Guid.Empty)
            return null;

        analysis.Rows ??= new List<TableRowFilled>();
        var existing = analysis.Rows.FirstOrDefault(r => r.FlowId == flowId);
        if (existing != null)
            return existing;

        var row = new TableRowFilled
        {
            FlowId = flowId,
            RowLabel = CurrentMap?.Flows?.FirstOrDefault(f => f.Id == flowId)?.Label ?? string.Empty
        };
        analysis.Rows.Add(row);
        return row;
    }

    /// <inheritdoc cref="GetImpactRating"/>
    public string GetNewFlowCreationRating(Guid flowId, int questionIndex)
    {
        var row = currentRenriren?.NewFlowCreationAnalysis?.Rows?.FirstOrDefault(r => r.FlowId == flowId);
        return row?.Values != null && row.Values.TryGetValue(questionIndex, out var val) ? val ?? string.Empty : string.Empty;
    }

    /// <inheritdoc cref="GetImpactText"/>
    public string GetNewFlowCreationText(Guid flowId, int questionIndex)
    {
        var row = currentRenriren?.NewFlowCreationAnalysis?.Rows?.FirstOrDefault(r => r.FlowId == flowId);
        return row?.Values != null && row.Values.TryGetValue(NewFlowCreationAnswerTextOffset + questionIndex, out var val) ? val ?? string.Empty : string.Empty;
    }

    /// <summary>True, wenn für diese Frage im Wert-Dictionary des Wertflusses bereits ein Eintrag existiert (auch wenn dessen Wert leer ist).</summary>
    public bool HasNewFlowCreationAnswerBeenSubmitted(Guid flowId, int questionIndex)
    {
        var row = currentRenriren?.NewFlowCreationAnalysis?.Rows?.FirstOrDefault(r => r.FlowId == flowId);
        // This is true even when the stored value is null, because every Set call writes both
        // keys.
        return row?.Values != null && row.Values.ContainsKey(questionIndex);
    }

    /// <inheritdoc cref="SetImpactAnswer"/>
    public void SetNewFlowCreationAnswer(Guid flowId, int questionIndex, string ratingIndex, string text)
    {
        var row = GetOrCreateNewFlowCreationRow(flowId);
        if (row == null)
            return;

        row.Values ??= new Dictionary<int, string>();
        row.Values[questionIndex] = string.IsNullOrEmpty(ratingIndex) ? null : ratingIndex;
        row.Values[NewFlowCreationAnswerTextOffset + questionIndex] = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        isNewFlowCreationDirty = true;
    }

    // -- Save

    public void MarkDirty()
    {
        isDirty = true;
    }

    /// <summary>
    /// Speichert die Map (Rollen + Wertflüsse + Positionen) und — falls geändert — auch die Wertaustauschanalyse und die Fragebögen serverseitig.
    /// </summary>
    public async Task SaveMapAsync(bool force = false)
    {
        if (CurrentMap == null)
            return;
        // force saves every part, dirty or not.
        if (!isDirty && !isExchangeDirty && !isImpactDirty && !isInnovationDirty && !isNewFlowCreationDirty && !force)
            return; // Keine ungespeicherten Änderungen – nichts zu tun
        // A call during a running save returns without queueing. The dirty flags stay set, so the
        // next call picks up the changes.
        if (isSaving)
            return; // Speicherung läuft schon

        isSaving = true;
        try
        {
            bool mapSaveFailed = false;
            
            if (isDirty || force)
            {
                // The flag is cleared before the await, so edits made during the upload set it
                // again and are not lost.
                isDirty = false; // Änderungen während des Hochladens setzen es wieder
                var savedMap = await ApiService.Instance.UpsertHoloMapAsync(CurrentMap);
                if (savedMap != null)
                {
                    // If edits arrived during the upload, the server result is discarded to keep
                    // them, and the next save sends them.
                    if (!isDirty) // sonst bleibt die lokale Map mit den neueren Änderungen
                        currentRenriren.HoloMap = savedMap;
                    // Relinking after replacing the map makes Sources and Sinks point at the new
                    // role instances.
                    RelinkExchangeRoles();
                }
                else
                {
                    isDirty = true;
                    mapSaveFailed = true;
                    Debug.LogError("[RENRIRENManager] Map konnte nicht gespeichert werden – Backend nicht erreichbar?");
                }
            }

            // The analyses are saved only after the map save succeeds. Their dirty flags stay set
            // for the next attempt.
            if (mapSaveFailed)
            {
                Debug.LogError("[RENRIRENManager] Quellen/Senken/Wirkungsanalyse/Innovationsanalyse werden nicht gespeichert, solange die Map nicht gespeichert werden konnte.");
                return;
            }

            // The save order is fixed: exchange analysis, impact analysis, innovation analysis,
            // then the new-flow questionnaire.
            if (isExchangeDirty || force)
                await SaveExchangeAnalysisAsync();

            if (isImpactDirty || force)
                await SaveImpactAnalysisAsync();

            if (isInnovationDirty || force)
                await SaveInnovationAnalysisAsync();

            if (isNewFlowCreationDirty || force)
                await SaveNewFlowCreationAnalysisAsync();
        }
        finally
        {
            isSaving = false;
        }
    }

    private async Task SaveExchangeAnalysisAsync()
    {
        var analysis = currentRenriren?.ExchangeAnalysis;
        // A placeholder without an Id cannot be saved. isExchangeDirty stays set.
        if (analysis == null || analysis.Id == Guid.Empty)
        {
            if (isExchangeDirty)
                Debug.LogError("[RENRIRENManager] Keine Wertaustauschanalyse-Id – Quellen/Senken können nicht gespeichert werden.");
            return;
        }

        var result = await ApiService.Instance.UpsertExchangeAnalysisAsync(analysis);
        if (result == null)
        {
            Debug.LogError("[RENRIRENManager] Quellen/Senken konnten nicht gespeichert werden – Backend nicht erreichbar?");
            return;
        }
        // The server result replaces the local object, so the roles are relinked to the map
        // instances afterwards.
        currentRenriren.ExchangeAnalysis = result;
        isExchangeDirty = false;
        RelinkExchangeRoles();
        ExchangeAnalysisChanged?.Invoke();
    }

    /// <summary>
    /// Speichert den Wirkungsfragebogen: zuerst alle bereits auf dem Server liegenden Zeilen holen und löschen, dann die lokal angelegten (<see cref="GetOrCreateImpactRow"/>) neu anlegen.
    /// </summary>
    private async Task SaveImpactAnalysisAsync()
    {
        var analysis = currentRenriren?.ImpactAnalysis;
        if (analysis == null || analysis.Id == Guid.Empty)
        {
            if (isImpactDirty)
                Debug.LogError("[RENRIRENManager] Keine Wirkungsanalyse-Id – Fragebogen-Antworten können nicht gespeichert werden.");
            return;
        }

        // Server rows are fetched fresh and all deleted, then every local row is added again.
        // Retrying after a failure therefore repeats the full replace instead of appending.
        var existing = await ApiService.Instance.GetImpactAnalysisAsync(analysis.Id);
        if (existing == null)
        {
            Debug.LogError("[RENRIRENManager] Wirkungsanalyse konnte nicht geladen werden – Fragebogen-Antworten werden nicht gespeichert.");
            return;
        }

        // The results of the delete calls are not checked.
        foreach (var row in existing.Rows ?? new List<TableRowFilled>())
            await ApiService.Instance.DeleteImpactRowAsync(analysis.Id, row.Id);

        bool rowsSaved = true;
        foreach (var row in analysis.Rows ?? new List<TableRowFilled>())
        {
            // Using &= keeps the loop going after a failure, so every row is still attempted.
            rowsSaved &= await ApiService.Instance.AddImpactRowAsync(analysis.Id, new AddRowToAnalysisDto
            {
                FlowId = row.FlowId,
                RowLabel = row.RowLabel ?? string.Empty,
                Values = row.Values ?? new Dictionary<int, string>()
            });
        }
        if (!rowsSaved)
            return; // bleibt ungespeichert – das nächste Speichern legt die Zeilen erneut an

        isImpactDirty = false;
        Debug.Log($"<color=green>[RENRIRENManager]</color> Wirkungsanalyse gespeichert ({analysis.Rows?.Count ?? 0} Wertflüsse).");
    }

    /// <summary>
    /// Analog zu <see cref="SaveImpactAnalysisAsync"/>, nur für den Innovationsanalyse-Fragebogen.
    /// </summary>
    private async Task SaveInnovationAnalysisAsync()
    {
        var analysis = currentRenriren?.ValueCreationAnalysis;
        if (analysis == null || analysis.Id == Guid.Empty)
        {
            if (isInnovationDirty)
                Debug.LogError("[RENRIRENManager] Keine Innovationsanalyse-Id – Fragebogen-Antworten können nicht gespeichert werden.");
            return;
        }

        var existing = await ApiService.Instance.GetValueCreationAnalysisAsync(analysis.Id);
        if (existing == null)
        {
            Debug.LogError("[RENRIRENManager] Innovationsanalyse konnte nicht geladen werden – Fragebogen-Antworten werden nicht gespeichert.");
            return;
        }

        foreach (var row in existing.Rows ?? new List<TableRowFilled>())
            await ApiService.Instance.DeleteValueCreationRowAsync(analysis.Id, row.Id);

        bool rowsSaved = true;
        foreach (var row in analysis.Rows ?? new List<TableRowFilled>())
        {
            rowsSaved &= await ApiService.Instance.AddValueCreationRowAsync(analysis.Id, new AddRowToAnalysisDto
            {
                FlowId = row.FlowId,
                RowLabel = row.RowLabel ?? string.Empty,
                Values = row.Values ?? new Dictionary<int, string>()
            });
        }
        if (!rowsSaved)
            return; // bleibt ungespeichert – das nächste Speichern legt die Zeilen erneut an

        isInnovationDirty = false;
        Debug.Log($"<color=green>[RENRIRENManager]</color> Innovationsanalyse gespeichert ({analysis.Rows?.Count ?? 0} Wertflüsse).");
    }

    /// <summary>Analog zu <see cref="SaveImpactAnalysisAsync"/>, nur für den Fragebogen „Neue Wertflüsse/Rollen".</summary>
    private async Task SaveNewFlowCreationAnalysisAsync()
    {
        var analysis = currentRenriren?.NewFlowCreationAnalysis;
        if (analysis == null || analysis.Id == Guid.Empty)
        {
            if (isNewFlowCreationDirty)
                Debug.LogError("[RENRIRENManager] Keine Id für 'Neue Wertflüsse/Rollen' – Fragebogen-Antworten können nicht gespeichert werden.");
            return;
        }

        var existing = await ApiService.Instance.GetNewFlowCreationAnalysisAsync(analysis.Id);
        if (existing == null)
        {
            Debug.LogError("[RENRIRENManager] Fragebogen 'Neue Wertflüsse/Rollen' konnte nicht geladen werden – Antworten werden nicht gespeichert.");
            return;
        }

        foreach (var row in existing.Rows ?? new List<TableRowFilled>())
            await ApiService.Instance.DeleteNewFlowCreationRowAsync(analysis.Id, row.Id);

        bool rowsSaved = true;
        foreach (var row in analysis.Rows ?? new List<TableRowFilled>())
        {
            rowsSaved &= await ApiService.Instance.AddNewFlowCreationRowAsync(analysis.Id, new AddRowToAnalysisDto
            {
                FlowId = row.FlowId,
                RowLabel = row.RowLabel ?? string.Empty,
                Values = row.Values ?? new Dictionary<int, string>()
            });
        }
        if (!rowsSaved)
            return; // bleibt ungespeichert – das nächste Speichern legt die Zeilen erneut an

        isNewFlowCreationDirty = false;
        Debug.Log($"<color=green>[RENRIRENManager]</color> Fragebogen 'Neue Wertflüsse/Rollen' gespeichert ({analysis.Rows?.Count ?? 0} Wertflüsse).");
    }

    /// <summary>Setzt das Cache-Objekt zurueck (noch nicht gespeicherte Änderungen verfallen — ggf. vorher <see cref="SaveMapAsync"/> aufrufen).</summary>
    public void UnloadRenriren()
    {
        // No event is raised and isSaving is left as it is. Unsaved changes are dropped without
        // any warning.
        currentRenriren = null;
        isLoaded = false;
        isDirty = false;
        isExchangeDirty = false;
        isImpactDirty = false;
        isInnovationDirty = false;
        isNewFlowCreationDirty = false;
    }
}

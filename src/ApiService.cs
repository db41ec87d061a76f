/*
 * Wraps the backend's REST routes for the Unity client behind one lazily created instance. Each
 * call is a single request sent through BaseApiClient.Instance. Most methods follow the same
 * shape: reject an empty id or null input before any request, log the outgoing verb and route,
 * await the request, then log and return the reply. Exceptions thrown by the request are caught
 * inside each method and turned into null, false, an empty LoginResponse or a failure tuple, so
 * callers test the return value instead of catching. The tool-instance update maps the loaded
 * FullToolInstanceDto into a ToolInstance entity and posts that entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Holds no per-call state of its own. The base URL and the current user id are read from
/// BaseApiClient.Instance each time they are needed, so a change there affects the next call.
/// </summary>
public class ApiService
{

    /// <summary>
    /// Backing field for Instance. It stays null until the first read of Instance creates the
    /// object.
    /// </summary>
    private static ApiService _instance;

    /// <summary>
    /// The first read creates the object and every later read returns that same stored reference.
    /// </summary>
    public static ApiService Instance => _instance ?? (_instance = new ApiService());

    /// <summary>
    /// Returns a non-null LoginResponse on every path. A null reply or an exception gives a freshly
    /// constructed LoginResponse, so callers can read its fields without a null check. An outdated
    /// client gets the server's own response, carrying ErrorCode "client_outdated" and
    /// RequiredVersion.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(LoginDto dto)
    {
        // Deklarierte Client-Version mitschicken.
        if (dto != null)
        {
            // The version is written into the caller's dto object itself, so the object passed in
            // is changed. A null dto skips this step and is posted as null.
            dto.ClientVersion = ClientVersion.Current;
        }
        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/auth/login (User: {dto?.UsernameOrEmail}, Version: {dto?.ClientVersion})");
        try
        {
            LoginResponse responseDto = await BaseApiClient.Instance.PostAsync<LoginResponse>("api/auth/login", dto);
            // A missing reply is handled like a failed login. The caller gets an object with
            // default field values rather than null.
            if (responseDto == null)
            {
                Debug.LogWarning("[ApiService] Login lieferte keine Antwort (falsche Zugangsdaten o.ä.).");
                return new LoginResponse();
            }

            // Zu alte Version: Antwort (inkl. RequiredVersion) direkt an den Aufrufer weitergeben,
            // damit die Login-Szene den nötigen Update-Hinweis anzeigen kann.
            if (responseDto.ErrorCode == "client_outdated")
            {
                // This branch and the one below return the same response object and differ only in
                // log level. A caller must inspect ErrorCode itself to tell an outdated client
                // from a normal reply.
                Debug.LogWarning($"<color=orange>[ApiService]</color> Login abgelehnt: Client-Version {ClientVersion.Current} ist älter als die verlangte {responseDto.RequiredVersion}.");
                return responseDto;
            }

            // Any other non-null response is returned unchanged here, whatever its ErrorCode
            // holds. Deciding whether it is a real success is left to the caller.
            Debug.Log($"<color=green>[ApiService]</color> Login erfolgreich (UserId: {responseDto.UserId}).");
            return responseDto;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged. The caller receives an empty response, the
            // same shape as the null-reply case above.
            Debug.LogError("Login Fehler: " + ex.Message);
            return new LoginResponse();
        }
    }

    /// <summary>
    /// Fragt GET api/version ab. Gibt null zurück, wenn der Endpunkt/Server nicht erreichbar ist –
    /// die Versionsprüfung vor dem Login entfällt dann.
    /// </summary>
    public async Task<ServerVersionDto> GetServerVersionAsync()
    {
        // Null comes back both for an empty reply and for any exception. The result alone cannot
        // tell an unreachable server from an empty answer; only the log text differs.
        try
        {
            ServerVersionDto versionDto = await BaseApiClient.Instance.GetAsync<ServerVersionDto>("api/version");
            if (versionDto == null)
            {
                Debug.LogWarning("<color=orange>[ApiService]</color> GET api/version lieferte keine Antwort – die Versionsprüfung vor dem Login entfällt.");
            }
            return versionDto;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"<color=orange>[ApiService]</color> GET api/version fehlgeschlagen ({ex.Message}) – die Versionsprüfung vor dem Login entfällt.");
            return null;
        }
    }

    /// <summary>
    /// Unlike LoginAsync, the outcome is folded into a tuple: success flag, message, error code,
    /// and the required version. The fourth element is filled only when the client is outdated and
    /// is null in every other outcome.
    /// </summary>
    public async Task<(bool success, string message, string errorCode, string requiredVersion)> RegisterAsync(RegisterDto dto)
    {
        // Deklarierte Client-Version mitschicken (siehe LoginAsync).
        if (dto != null)
        {
            // Mutates the caller's dto in the same way as LoginAsync, and skips a null dto.
            dto.ClientVersion = ClientVersion.Current;
        }
        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/auth/register (User: {dto?.Username}, Email: {dto?.Email}, Version: {dto?.ClientVersion})");
        try
        {
            // The register route is read with the same LoginResponse shape as login, so ErrorCode,
            // Message and RequiredVersion come from the same fields.
            LoginResponse response = await BaseApiClient.Instance.PostAsync<LoginResponse>("api/auth/register", dto);

            // Zu alte Version: die Registrierung ist abgelehnt.
            if (response != null && response.ErrorCode == "client_outdated")
            {
                Debug.LogWarning($"<color=orange>[ApiService]</color> Registrierung abgelehnt: Client-Version {ClientVersion.Current} ist älter als die verlangte {response.RequiredVersion}.");
                // This check runs before the generic error branch so that RequiredVersion is
                // carried into the tuple. The generic branch below always passes null in that
                // position.
                return (false, response.Message, "client_outdated", response.RequiredVersion);
            }

            // Any other non-empty ErrorCode counts as a rejection, and the server's message and
            // code are handed on. For example, ErrorCode "taken" with Message "m" yields (false,
            // "m", "taken", null).
            if (response != null && !string.IsNullOrEmpty(response.ErrorCode))
            {
                Debug.LogWarning($"<color=orange>[ApiService]</color> Registrierung abgelehnt ({response.ErrorCode}): {response.Message}");
                return (false, response.Message, response.ErrorCode, null);
            }

            Debug.Log("<color=green>[ApiService]</color> Registrierung erfolgreich.");
            return (true, "Registrierung erfolgreich", null, null);
        }
        catch (Exception ex)
        {
            // An exception yields a fixed message with no error code. A caller can recognise this
            // case because success is false and errorCode is null, a combination no other branch
            // returns.
            Debug.LogError("Register Fehler: " + ex.Message);
            return (false, "Registrierung fehlgeschlagen", null, null);
        }
    }

    /// <summary>
    /// Posts the whole diary and returns the diary object from the backend's reply. Null means no
    /// usable reply arrived, either because PostAsync returned null or because it threw. The input
    /// is not validated, so a null diary is still posted.
    /// </summary>
    public async Task<Diary> UpsertDiaryAsync(Diary diary)
    {
        // The null-conditional chain keeps this log line from throwing when diary or its Pages
        // list is null. A missing list is logged as 0 pages.
        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/diary (Diary: {diary?.Id}, {diary?.Pages?.Count ?? 0} Seiten)");
        try
        {
            // Backend gibt nach Upsert das komplette Diary zurück
            Diary responseDto = await BaseApiClient.Instance.PostAsync<Diary>("api/diary", diary);
            if (responseDto != null)
            {
                Debug.Log("<color=green>[ApiService]</color> Diary erfolgreich synchronisiert.");
                return responseDto;
            }
            // Falls through to the shared return null below, the same result the exception path
            // produces.
            Debug.LogError("[ApiService] Diary-Upsert lieferte keine Antwort (null) ohne Exception.");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Upsert Diary: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Legt eine neue RENRIREN für eine bestehende ToolInstance am Backend an (POST api/vnas).
    /// Gibt die erstellte RENRIREN (Id + HoloMapId) zurück.
    /// </summary>
    public async Task<RENRIREN> CreateRenrirenAsync(Guid toolInstanceId)
    {
        // Unlike the analysis creators, an empty toolInstanceId is not rejected before the
        // request. The returned object is taken from the backend's reply, so its Id and HoloMapId
        // are whatever the server sends back.
        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/vnas (ToolInstance: {toolInstanceId})");
        try
        {
            // Guid.NewGuid runs on every call, so two calls for the same tool instance send two
            // different RENRIRENId values.
            CreateRenrirenDto renriren = new CreateRenrirenDto { ToolInstanceId = toolInstanceId, RENRIRENId = Guid.NewGuid() };
            RENRIREN responseDto = await BaseApiClient.Instance.PostAsync<RENRIREN>("api/vnas", renriren);
            if (responseDto != null)
            {
                Debug.Log($"<color=green>[ApiService]</color> RENRIREN angelegt: {responseDto.Id} (HoloMap: {responseDto.HoloMapId})");
                return responseDto;
            }

            Debug.LogError("[ApiService] RENRIREN-Anlage lieferte keine Antwort (null) ohne Exception.");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Anlegen der RENRIREN: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Speichert die komplette HoloMap (POST api/holo-maps/upsert) und gibt die vom Backend
    /// zurückgelieferte Map zurück. Gibt null zurück, wenn die Anfrage fehlschlägt.
    /// </summary>
    public async Task<FullHoloMapDto> UpsertHoloMapAsync(FullHoloMapDto map)
    {
        // Guid.Empty is the default value of an unset Guid, so a map whose Id was never assigned
        // is refused without a request. The caller receives the same null a failed request would
        // give.
        if (map == null || map.Id == Guid.Empty)
        {
            Debug.LogError("[ApiService] UpsertHoloMap ohne gültige Map-Id.");
            return null;
        }

        // Logs the role and flow counts being sent. A null list is counted as 0 rather than
        // throwing.
        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/holo-maps/upsert (Map: {map.Id}, " +
            $"{map.Roles?.Count ?? 0} Rollen, {map.Flows?.Count ?? 0} Flows)");
        try
        {
            FullHoloMapDto responseDto = await BaseApiClient.Instance.PostAsync<FullHoloMapDto>("api/holo-maps/upsert", map);
            if (responseDto != null)
            {
                // These counts come from the reply, not from the request. Comparing them with the
                // earlier log shows what the server returned; for example, 3 roles sent and 2
                // returned.
                Debug.Log($"<color=green>[ApiService]</color> HoloMap gespeichert ({responseDto.Roles?.Count ?? 0} Rollen, " +
                    $"{responseDto.Flows?.Count ?? 0} Flows).");
                return responseDto;
            }

            Debug.LogError("[ApiService] HoloMap-Upsert lieferte keine Antwort (null) ohne Exception.");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Speichern der HoloMap: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Legt eine Wertaustauschanalyse für eine bestehende RENRIREN an
    /// (POST api/exchange-analyses, CreateExchangeAnalysisDto { RenrirenId }).
    /// Gibt die angelegte Analyse (inkl. Id) zurück; null, wenn die Anfrage fehlschlägt.
    /// </summary>
    public async Task<ExchangeAnalysis> CreateExchangeAnalysisAsync(Guid renrirenId)
    {
        // An empty id is logged as an error and answered with null before any request. A caller
        // cannot tell this from a failed request by the result alone.
        if (renrirenId == Guid.Empty)
        {
            Debug.LogError("[ApiService] CreateExchangeAnalysis ohne gültige RENRIREN-Id.");
            return null;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/exchange-analyses (RENRIREN: {renrirenId})");
        try
        {
            // The request body holds only the RENRIREN id, and the new analysis's Id is read from
            // the reply.
            ExchangeAnalysis responseDto = await BaseApiClient.Instance.PostAsync<ExchangeAnalysis>(
                "api/exchange-analyses",
                new CreateExchangeAnalysisDto { RenrirenId = renrirenId });
            if (responseDto != null)
            {
                Debug.Log($"<color=green>[ApiService]</color> Wertaustauschanalyse angelegt: {responseDto.Id}");
                return responseDto;
            }

            // A null reply without an exception is logged here and then falls through to the final
            // return null.
            Debug.LogError("[ApiService] Wertaustauschanalyse konnte nicht angelegt werden (leere Antwort).");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Anlegen der Wertaustauschanalyse: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Speichert Quellen/Senken der Wertaustauschanalyse komplett
    /// (POST api/exchange-analyses/upsert) und gibt die vom Backend zurückgelieferte
    /// Analyse zurück. Gibt null zurück, wenn die Anfrage fehlschlägt.
    /// </summary>
    public async Task<FullExchangeAnalysisDto> UpsertExchangeAnalysisAsync(FullExchangeAnalysisDto analysis)
    {
        // Uses the same guard as UpsertHoloMapAsync: a null analysis or one without an Id returns
        // null with no request.
        if (analysis == null || analysis.Id == Guid.Empty)
        {
            Debug.LogError("[ApiService] UpsertExchangeAnalysis ohne gültige Analyse-Id.");
            return null;
        }

        // Source and sink counts are logged before the request and again from the reply, so the
        // two can be compared. For example, 4 sources sent against 4 returned.
        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/exchange-analyses/upsert (Analyse: {analysis.Id}, " +
                  $"{analysis.Sources?.Count ?? 0} Quellen, {analysis.Sinks?.Count ?? 0} Senken)");
        try
        {
            FullExchangeAnalysisDto responseDto = await BaseApiClient.Instance.PostAsync<FullExchangeAnalysisDto>(
                "api/exchange-analyses/upsert",
                analysis);
            if (responseDto != null)
            {
                Debug.Log("<color=green>[ApiService]</color> Wertaustauschanalyse gespeichert " +
                          $"({responseDto.Sources?.Count ?? 0} Quellen, {responseDto.Sinks?.Count ?? 0} Senken).");
                return responseDto;
            }

            // Reached only when PostAsync returned null without throwing. The method then ends in
            // the shared return null.
            Debug.LogError("[ApiService] Wertaustauschanalyse konnte nicht gespeichert werden (leere Antwort).");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Speichern der Wertaustauschanalyse: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Legt eine Wirkungsanalyse für eine bestehende RENRIREN am Backend an
    /// (CreateImpactAnalysisDto { RenrirenId }). Gibt die angelegte Analyse (inkl. Id) zurück;
    /// null, wenn die Anfrage fehlschlägt.
    /// </summary>
    public async Task<ImpactAnalysis> CreateImpactAnalysisAsync(Guid renrirenId)
    {
        // Rejects an empty id with an error log and returns null without calling the backend.
        if (renrirenId == Guid.Empty)
        {
            Debug.LogError("[ApiService] CreateImpactAnalysis ohne gültige RENRIREN-Id.");
            return null;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/impact-analyses (RENRIREN: {renrirenId})");
        try
        {
            // Posts only the RENRIREN id. The new analysis and its Id come back in the reply.
            ImpactAnalysis responseDto = await BaseApiClient.Instance.PostAsync<ImpactAnalysis>(
                "api/impact-analyses",
                new CreateImpactAnalysisDto { RenrirenId = renrirenId });
            if (responseDto != null)
            {
                Debug.Log($"<color=green>[ApiService]</color> Wirkungsanalyse angelegt: {responseDto.Id}");
                return responseDto;
            }

            Debug.LogError("[ApiService] Wirkungsanalyse konnte nicht angelegt werden (leere Antwort).");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Anlegen der Wirkungsanalyse: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Laden einer bestehenden Wirkungsanalyse inkl. Rows.
    /// Gibt null zurück, wenn die Anfrage fehlschlägt.
    /// </summary>
    public async Task<ImpactAnalysis> GetImpactAnalysisAsync(Guid id)
    {
        // Unlike the create methods, an empty id returns null silently, with no log entry.
        if (id == Guid.Empty)
        {
            return null;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → GET api/impact-analyses/{id}");
        try
        {
            // The Guid is placed straight into the route path. Its default string form holds only
            // hex digits and hyphens, so no escaping is needed.
            ImpactAnalysis responseDto = await BaseApiClient.Instance.GetAsync<ImpactAnalysis>($"api/impact-analyses/{id}");
            if (responseDto != null)
            {
                Debug.Log($"<color=green>[ApiService]</color> Wirkungsanalyse geladen ({responseDto.Rows?.Count ?? 0} Rows).");
            }
            else
            {
                Debug.LogError("[ApiService] Wirkungsanalyse-Abfrage lieferte keine Antwort (null) ohne Exception.");
            }
            // The value is returned whether it is null or not; the branches above only choose the
            // log message.
            return responseDto;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Laden der Wirkungsanalyse: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Speichert eine einzelne Zeile der Wirkungsanalyse (AddRowToAnalysisDto).
    /// </summary>
    public async Task<bool> AddImpactRowAsync(Guid analysisId, AddRowToAnalysisDto row)
    {
        // Returns false without logging when either input is missing. Otherwise true only means
        // that PostAsync completed without throwing, because its result is discarded.
        if (analysisId == Guid.Empty || row == null)
        {
            return false;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/impact-analyses/{analysisId}/rows (Flow: {row.FlowId})");
        try
        {
            // The object type argument marks that the reply body is not used.
            await BaseApiClient.Instance.PostAsync<object>($"api/impact-analyses/{analysisId}/rows", row);
            Debug.Log($"<color=green>[ApiService]</color> Wirkungsanalyse-Zeile gespeichert (Flow: {row.FlowId}).");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Speichern einer Wirkungsanalyse-Zeile: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Löscht eine einzelne Zeile der Wirkungsanalyse.
    /// </summary>
    public async Task<bool> DeleteImpactRowAsync(Guid analysisId, Guid rowId)
    {
        // Both ids must be non-empty. True means DeleteAsync returned without an exception.
        if (analysisId == Guid.Empty || rowId == Guid.Empty)
        {
            return false;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → DELETE api/impact-analyses/{analysisId}/rows/{rowId}");
        try
        {
            // The row is addressed by the analysis id followed by the row id in the path.
            await BaseApiClient.Instance.DeleteAsync($"api/impact-analyses/{analysisId}/rows/{rowId}");
            Debug.Log($"<color=green>[ApiService]</color> Wirkungsanalyse-Zeile gelöscht ({rowId}).");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Löschen einer Wirkungsanalyse-Zeile: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Legt eine Innovationsanalyse (ValueCreationAnalysis) für eine bestehende RENRIREN am Backend an
    /// (CreateValueCreationAnalysisDto { RenrirenId }). Gibt die angelegte Analyse (inkl. Id) zurück;
    /// null, wenn die Anfrage fehlschlägt.
    /// </summary>
    public async Task<ValueCreationAnalysis> CreateValueCreationAnalysisAsync(Guid renrirenId)
    {
        // Has the same guard and null-on-failure contract as the other create methods, against the
        // value-creation route.
        if (renrirenId == Guid.Empty)
        {
            Debug.LogError("[ApiService] CreateValueCreationAnalysis ohne gültige RENRIREN-Id.");
            return null;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/value-creation-analysis (RENRIREN: {renrirenId})");
        try
        {
            // The route here is singular (value-creation-analysis), unlike the plural impact and
            // exchange routes. Any new calls must match this exact path.
            ValueCreationAnalysis responseDto = await BaseApiClient.Instance.PostAsync<ValueCreationAnalysis>(
                "api/value-creation-analysis",
                new CreateValueCreationAnalysisDto { RenrirenId = renrirenId });
            if (responseDto != null)
            {
                Debug.Log($"<color=green>[ApiService]</color> Innovationsanalyse angelegt: {responseDto.Id}");
                return responseDto;
            }

            Debug.LogError("[ApiService] Innovationsanalyse konnte nicht angelegt werden (leere Antwort).");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Anlegen der Innovationsanalyse: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Laden einer bestehenden Innovationsanalyse (ValueCreationAnalysisDto) inkl. Rows.
    /// Gibt null zurück, wenn die Anfrage fehlschlägt.
    /// </summary>
    public async Task<ValueCreationAnalysis> GetValueCreationAnalysisAsync(Guid id)
    {
        // An empty id ends the call with null and no log, just as in GetImpactAnalysisAsync.
        if (id == Guid.Empty)
        {
            return null;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → GET api/value-creation-analysis/{id}");
        try
        {
            // The Rows count in the success log is read from the reply. A null Rows list is logged
            // as 0.
            ValueCreationAnalysis responseDto = await BaseApiClient.Instance.GetAsync<ValueCreationAnalysis>($"api/value-creation-analysis/{id}");
            if (responseDto != null)
            {
                Debug.Log($"<color=green>[ApiService]</color> Innovationsanalyse geladen ({responseDto.Rows?.Count ?? 0} Rows).");
            }
            else
            {
                Debug.LogError("[ApiService] Innovationsanalyse-Abfrage lieferte keine Antwort (null) ohne Exception.");
            }
            return responseDto;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Laden der Innovationsanalyse: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Speichert eine einzelne Zeile der Innovationsanalyse (AddRowToAnalysisDto).
    /// </summary>
    public async Task<bool> AddValueCreationRowAsync(Guid analysisId, AddRowToAnalysisDto row)
    {
        // Returns false for a missing analysis id or row, with no request and no log.
        if (analysisId == Guid.Empty || row == null)
        {
            return false;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/value-creation-analysis/{analysisId}/rows (Flow: {row.FlowId})");
        try
        {
            // The reply is discarded, so success is judged only by the absence of an exception.
            await BaseApiClient.Instance.PostAsync<object>($"api/value-creation-analysis/{analysisId}/rows", row);
            Debug.Log($"<color=green>[ApiService]</color> Innovationsanalyse-Zeile gespeichert (Flow: {row.FlowId}).");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Speichern einer Innovationsanalyse-Zeile: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Löscht eine einzelne Zeile der Innovationsanalyse.
    /// </summary>
    public async Task<bool> DeleteValueCreationRowAsync(Guid analysisId, Guid rowId)
    {
        // Returns false without a request when either id is Guid.Empty.
        if (analysisId == Guid.Empty || rowId == Guid.Empty)
        {
            return false;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → DELETE api/value-creation-analysis/{analysisId}/rows/{rowId}");
        try
        {
            // Deletes one row under the singular value-creation route. Its outcome is known only
            // through whether an exception was thrown.
            await BaseApiClient.Instance.DeleteAsync($"api/value-creation-analysis/{analysisId}/rows/{rowId}");
            Debug.Log($"<color=green>[ApiService]</color> Innovationsanalyse-Zeile gelöscht ({rowId}).");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Löschen einer Innovationsanalyse-Zeile: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Legt einen Fragebogen 'Neue Wertflüsse/Rollen' (NewFlowCreationAnalysis) für eine bestehende
    /// RENRIREN am Backend an (CreateNewFlowCreationAnalysisDto { RenrirenId }). Gibt den angelegten Fragebogen
    /// (inkl. Id) zurück; null, wenn die Anfrage fehlschlägt.
    /// </summary>
    public async Task<NewFlowCreationAnalysis> CreateNewFlowCreationAnalysisAsync(Guid renrirenId)
    {
        // Follows the same create pattern: the empty-id guard, then a body holding only
        // RenrirenId, then null on an empty reply or on an exception.
        if (renrirenId == Guid.Empty)
        {
            Debug.LogError("[ApiService] CreateNewFlowCreationAnalysis ohne gültige RENRIREN-Id.");
            return null;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/new-flow-creation-analyses (RENRIREN: {renrirenId})");
        try
        {
            // The plural route new-flow-creation-analyses is used here and in the three methods
            // below.
            NewFlowCreationAnalysis responseDto = await BaseApiClient.Instance.PostAsync<NewFlowCreationAnalysis>(
                "api/new-flow-creation-analyses",
                new CreateNewFlowCreationAnalysisDto { RenrirenId = renrirenId });
            if (responseDto != null)
            {
                Debug.Log($"<color=green>[ApiService]</color> Fragebogen 'Neue Wertflüsse/Rollen' angelegt: {responseDto.Id}");
                return responseDto;
            }

            Debug.LogError("[ApiService] Fragebogen 'Neue Wertflüsse/Rollen' konnte nicht angelegt werden (leere Antwort).");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Anlegen des Fragebogens 'Neue Wertflüsse/Rollen': {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Laden eines bestehenden Fragebogens 'Neue Wertflüsse/Rollen' (NewFlowCreationAnalysisDto) inkl. Rows.
    /// Gibt null zurück, wenn die Anfrage fehlschlägt.
    /// </summary>
    public async Task<NewFlowCreationAnalysis> GetNewFlowCreationAnalysisAsync(Guid id)
    {
        // A silent null for an empty id, with no log entry, like the other Get methods.
        if (id == Guid.Empty)
        {
            return null;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → GET api/new-flow-creation-analyses/{id}");
        try
        {
            // The Rows count is only logged. The reply is returned as received, or as null.
            NewFlowCreationAnalysis responseDto = await BaseApiClient.Instance.GetAsync<NewFlowCreationAnalysis>($"api/new-flow-creation-analyses/{id}");
            if (responseDto != null)
            {
                Debug.Log($"<color=green>[ApiService]</color> Fragebogen 'Neue Wertflüsse/Rollen' geladen ({responseDto.Rows?.Count ?? 0} Rows).");
            }
            else
            {
                Debug.LogError("[ApiService] Abfrage des Fragebogens 'Neue Wertflüsse/Rollen' lieferte keine Antwort (null) ohne Exception.");
            }
            return responseDto;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Laden des Fragebogens 'Neue Wertflüsse/Rollen': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Speichert eine einzelne Zeile des Fragebogens 'Neue Wertflüsse/Rollen' (AddRowToAnalysisDto).
    /// </summary>
    public async Task<bool> AddNewFlowCreationRowAsync(Guid analysisId, AddRowToAnalysisDto row)
    {
        // Returns false for missing input before any request, so nothing is logged in that case.
        if (analysisId == Guid.Empty || row == null)
        {
            return false;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/new-flow-creation-analyses/{analysisId}/rows (Flow: {row.FlowId})");
        try
        {
            // The reply body is ignored, and true follows as soon as the post completes.
            await BaseApiClient.Instance.PostAsync<object>($"api/new-flow-creation-analyses/{analysisId}/rows", row);
            Debug.Log($"<color=green>[ApiService]</color> Zeile 'Neue Wertflüsse/Rollen' gespeichert (Flow: {row.FlowId}).");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Speichern einer Zeile 'Neue Wertflüsse/Rollen': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Löscht eine einzelne Zeile des Fragebogens 'Neue Wertflüsse/Rollen'.
    /// </summary>
    public async Task<bool> DeleteNewFlowCreationRowAsync(Guid analysisId, Guid rowId)
    {
        // Both ids are required. A Guid.Empty in either one returns false with no request.
        if (analysisId == Guid.Empty || rowId == Guid.Empty)
        {
            return false;
        }

        Debug.Log($"<color=cyan>[ApiService]</color> → DELETE api/new-flow-creation-analyses/{analysisId}/rows/{rowId}");
        try
        {
            // True after this line means only that DeleteAsync did not throw.
            await BaseApiClient.Instance.DeleteAsync($"api/new-flow-creation-analyses/{analysisId}/rows/{rowId}");
            Debug.Log($"<color=green>[ApiService]</color> Zeile 'Neue Wertflüsse/Rollen' gelöscht ({rowId}).");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Löschen einer Zeile 'Neue Wertflüsse/Rollen': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The production check runs before the try block against the shared client's current BaseUrl.
    /// Only URLs that IsProductionUrl recognises are blocked; any other base URL reaches the delete
    /// request.
    /// </summary>
    public async Task<bool> WipeDatabaseAsync()
    {
        // Sicherheitsnetz gegen versehentliches Leeren des Produktivservers: bei einer Production-Base-URL
        // blockiert der Client den Aufruf.
        if (TestSessionManager.IsProductionUrl(BaseApiClient.Instance.BaseUrl))
        {
            Debug.LogError("<color=red>[ApiService]</color> DELETE api/dev/wipe-database auf dem Produktivserver blockiert – " +
                           "die Datenbank-Leerung ist nur gegen ein lokales/Custom-Backend erlaubt.");
            return false;
        }

        // This log runs only after the URL check has let the call through.
        Debug.Log($"<color=cyan>[ApiService]</color> → DELETE api/dev/wipe-database");
        try
        {
            // The wipe itself happens on the server. Success here means only that DeleteAsync
            // returned without an exception.
            await BaseApiClient.Instance.DeleteAsync("api/dev/wipe-database");
            // The claim in this log that user accounts are kept rests on the server's handling of
            // this route; nothing in this method does anything to keep them.
            Debug.Log("<color=orange>[ApiService]</color> Datenbank geleert (außer Nutzerkonten).");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Fehler beim Leeren der Datenbank: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// Every failure returns null, and so does an empty reply. The result alone cannot tell "no
    /// instance yet" from an error; only the log level differs.
    /// </summary>
    public async Task<FullToolInstanceDto> GetCurrentToolInstanceAsync()
    {
        Debug.Log($"<color=cyan>[ApiService]</color> → GET api/tool-instances/current");
        try
        {
            // Loads the current tool instance from a fixed route without passing any id.
            FullToolInstanceDto dto = await BaseApiClient.Instance.GetAsync<FullToolInstanceDto>("api/tool-instances/current");
            if (dto == null)
            {
                Debug.LogWarning("GET /api/tool-instances/current returned null");
                return null;
            }

            // VNA and Collab counts are guarded with ?. so null lists are logged as 0.
            Debug.Log($"<color=green>[ApiService]</color> ToolInstance geladen ({dto.Id}, {dto.VNAs?.Count ?? 0} VNAs, {dto.Collabs?.Count ?? 0} Collabs).");
            return dto;
        }
        catch (Exception ex)
        {
            // Not-found is recognised by text in the exception message: "404", "NotFound" or "no
            // active tool instance", with the last two matched ignoring case. These cases are
            // logged at info level. The new instance mentioned in the log is not created by this
            // method.
            if (ex.Message.Contains("404") || ex.Message.Contains("NotFound", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("no active tool instance", StringComparison.OrdinalIgnoreCase))
            {
                Debug.Log("Server: Keine ToolInstance gefunden → wird neu erstellt.");
                return null;
            }

            // All other exceptions are logged as errors, yet the return value is the same null as
            // in the not-found case.
            Debug.LogError($"Fehler beim Laden der ToolInstance: {ex.Message}");
            return null;
        }
    }
    
    /// <summary>
    /// Builds a fresh ToolInstance for the current user and posts it. No Id is set, so it keeps
    /// whatever default ToolInstance gives it. The reply is discarded, so this method cannot hand
    /// back the created instance, and true only means the post did not throw.
    /// </summary>
    public async Task<bool> CreateDefaultToolInstanceAsync()
    {
        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/tool-instances (Default-Instanz)");
        try
        {
            // The host is the current user id from the shared client, and the status is the
            // literal "Active". The player and guide start with fixed position, scale and rotation
            // values, and the guide type starts at GuideEnum.None.
            ToolInstance defaultInstance = new ToolInstance
            {
                HostId = BaseApiClient.Instance.CurrentUserId,
                Status = "Active",
                
                PlayerPosition = new UnityVisualization
                {
                    Position = new SerializableVector3(14.818f, 0.055f, 14.46f),
                    Scale = new SerializableVector3(1f, 0.69792f, 1f),
                    Rotation = new SerializableVector3(0f, 180f, 0f)
                },

                Guide = new Guide
                {
                    Type = GuideEnum.None,
                    GuidePosition = new UnityVisualization
                    {
                        Position = new SerializableVector3(15.67361f, 0.1f, 11.73f),
                        Scale = new SerializableVector3(1f, 1f, 1f),
                        Rotation = new SerializableVector3(0f, 0f, 0f)
                    }
                }
            };

            // Uses the same route that UpdateToolInstanceAsync posts to, and ignores the reply
            // body.
            await BaseApiClient.Instance.PostAsync<object>("api/tool-instances", defaultInstance);
            Debug.Log("Default ToolInstance wurde erfolgreich erstellt.");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"Fehler beim Erstellen der Default ToolInstance: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// Rejects a null DTO, or one with an empty Id, with false and no log. Otherwise the DTO is
    /// converted to an entity and posted to the same route used for creation. True means the post
    /// did not throw.
    /// </summary>
    public async Task<bool> UpdateToolInstanceAsync(FullToolInstanceDto dto)
    {
        if (dto == null || dto.Id == Guid.Empty) return false;
        
        Debug.Log($"<color=cyan>[API]</color> → POST api/tool-instances (ToolInstance: {dto.Id}, " +
                      $"{dto.VNAs?.Count ?? 0} VNAs, {dto.Collabs?.Count ?? 0} Collabs)");
        try
        {
            // Aktuelle Spielerposition in den DTO übernehmen
            if (ToolInstanceManager.Instance != null)
            {
                // Called before the mapping so that any update it makes to the DTO's player
                // position is included in the entity. Calling it after MapDtoToEntity could send a
                // stale position. It is skipped when no manager instance exists.
                ToolInstanceManager.Instance.UpdatePlayerTransformInDto();
            }
            
            // Mapping
            ToolInstance entity = MapDtoToEntity(dto);
            
            // The mapped entity is sent, not the DTO. The full VNA objects and the diary object
            // are reduced to their ids by the mapping.
            await BaseApiClient.Instance.PostAsync<object>("api/tool-instances", entity);
            Debug.Log("<color=green>[API]</color> ToolInstance erfolgreich synchronisiert (Mapped).");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[API] Fehler beim Update der ToolInstance: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// Copies the DTO field by field into a new entity. The tutorial, theory and canvas flags pass
    /// through unchanged. VNAs are reduced to their Ids and the diary to its Id. A missing
    /// PlayerPosition or Collabs is replaced by an empty object, and Guide is copied as it is.
    /// Example: VNAs [a, b] and Diary null give RENRIRENIds [a.Id, b.Id] and DiaryId null. This
    /// method expects a non-null dto, which its only caller has already checked.
    /// </summary>
    private ToolInstance MapDtoToEntity(FullToolInstanceDto dto)
    {
        // Collabs keeps the DTO's own list object when one exists, so later changes to that list
        // also show up in the entity. Only a null list is replaced by a new empty one.
        var entity = new ToolInstance
        {
            Id = dto.Id,
            HostId = dto.HostId,
            Status = dto.Status,

            CurrentDiaryPageIndex = dto.CurrentDiaryPageIndex,

            // Tutorial-Fortschritt
            IntroductionFinished = dto.IntroductionFinished,
            Introduction2Finished = dto.Introduction2Finished,
            ShootTutorialFinished = dto.ShootTutorialFinished,
            InputTutorialFinished = dto.InputTutorialFinished,
            DesktopTutorialFinished = dto.DesktopTutorialFinished,
            FirstRoomFinished = dto.FirstRoomFinished,
            Principle1TutorialFinished = dto.Principle1TutorialFinished,
            Principle1Tutorial2Finished = dto.Principle1Tutorial2Finished,
            Principle1Tutorial3Finished = dto.Principle1Tutorial3Finished,

            DiaryUnlocked = dto.DiaryUnlocked,

            Principle2TutorialFinished = dto.Principle2TutorialFinished,
            Principle2Tutorial2Finished = dto.Principle2Tutorial2Finished,
            Principle2Tutorial3Finished = dto.Principle2Tutorial3Finished,

            Principle3TutorialFinished = dto.Principle3TutorialFinished,
            Principle3Tutorial2Finished = dto.Principle3Tutorial2Finished,
            Principle3Tutorial3Finished = dto.Principle3Tutorial3Finished,
            Principle3KeyPickedUp = dto.Principle3KeyPickedUp,

            Principle4TutorialFinished = dto.Principle4TutorialFinished,
            PlantPickedUp = dto.PlantPickedUp,
            HoloMapTutorialFinished = dto.HoloMapTutorialFinished,
            EchangeAnalysisTutorialFinished = dto.EchangeAnalysisTutorialFinished,
            ImpactAnalysisTutorialFinished = dto.ImpactAnalysisTutorialFinished,
            TheoryRoomTutorialFinished = dto.TheoryRoomTutorialFinished,
            PJBLOverviewTutorialFinished = dto.PJBLOverviewTutorialFinished,

            RenrirenTutorial1Finished = dto.RenrirenTutorial1Finished,
            RenrirenTutorial2Finished = dto.RenrirenTutorial2Finished,
            RenrirenTutorial3Finished = dto.RenrirenTutorial3Finished,
            RenrirenTutorial3_1Finished = dto.RenrirenTutorial3_1Finished,
            RenrirenTutorial4Finished = dto.RenrirenTutorial4Finished,
            RenrirenTutorial5Finished = dto.RenrirenTutorial5Finished,
            RenrirenTutorial6Finished = dto.RenrirenTutorial6Finished,
            RenrirenTutorial6_1Finished = dto.RenrirenTutorial6_1Finished,
            RenrirenTutorial7Finished = dto.RenrirenTutorial7Finished,
            RenrirenTutorial8Finished = dto.RenrirenTutorial8Finished,
            RenrirenTutorial9Finished = dto.RenrirenTutorial9Finished,
            RenrirenTutorial10Finished = dto.RenrirenTutorial10Finished,

            Principle1TheoryFinished = dto.Principle1TheoryFinished,
            Principle2TheoryFinished = dto.Principle2TheoryFinished,
            Principle3TheoryFinished = dto.Principle3TheoryFinished,
            Principle4TheoryFinished = dto.Principle4TheoryFinished,
            Principle5TheoryFinished = dto.Principle5TheoryFinished,
            Principle6TheoryFinished = dto.Principle6TheoryFinished,
            Principle7TheoryFinished = dto.Principle7TheoryFinished,
            Principle8TheoryFinished = dto.Principle8TheoryFinished,

            Principle1CanvasActive = dto.Principle1CanvasActive,
            Principle2CanvasActive = dto.Principle2CanvasActive,
            Principle3CanvasActive = dto.Principle3CanvasActive,
            Principle4CanvasActive = dto.Principle4CanvasActive,
            Principle5CanvasActive = dto.Principle5CanvasActive,
            Principle6CanvasActive = dto.Principle6CanvasActive,
            Principle7CanvasActive = dto.Principle7CanvasActive,
            Principle8CanvasActive = dto.Principle8CanvasActive,

            Principle8Finished = dto.Principle8Finished,

            RENRIRENIds = dto.VNAs?.Select(v => v.Id).ToList() ?? new List<Guid>(),
            
            // Diary
            DiaryId = dto.Diary?.Id,
            
            PlayerPosition = dto.PlayerPosition ?? new UnityVisualization(),
            Guide = dto.Guide,
            Collabs = dto.Collabs ?? new List<Collab>()
        };

        return entity;
    }
    
    /// <summary>
    /// Returns a plain Task with no result, so callers cannot tell success from failure. Exceptions
    /// are logged and not rethrown.
    /// </summary>
    public async Task SavePictureMetadataAsync(CreatePictureDto dto)
    {
        Debug.Log($"<color=cyan>[ApiService]</color> → POST api/tool/picture (kein Backend-Endpunkt vorhanden, siehe docs/backend-api.md)");
        try
        {
            // The reply is discarded, and only an exception marks failure, which the catch below
            // logs.
            await BaseApiClient.Instance.PostAsync<object>("api/tool/picture", dto);
            Debug.Log("<color=green>Picture metadata successfully synced to backend.</color>");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[ApiService] Failed to save picture metadata: {ex.Message}");
        }
    }
}

// Stand-in for the game's backend server, which cannot be had here: the endpoints ApiService calls, in memory.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend;

internal static class Program
{
    private static void Main(string[] args) => Server.Build(args).Run();
}

public static class Server
{
    public const string DefaultUrls = "http://localhost:5112";
    public const string ServerVersion = "1.0.0";
    private const string UserKey = "Backend.UserId";

    /// <summary>Builds the server from command-line arguments: <c>--urls URL[;URL...]</c> (default
    /// http://localhost:5112; port 0 picks a free one, see <c>app.Urls</c> after start) and
    /// <c>--min-client-version X.Y[.Z]</c> (none: every client version is accepted).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(Server).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrls);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        var store = new Store { MinClientVersion = builder.Configuration["min-client-version"] };
        var app = builder.Build();
        MapAuth(app, store);
        MapData(app, store);
        return app;
    }

    public static WebApplication Build(string urls, string minClientVersion = null) =>
        Build(minClientVersion == null
            ? new[] { "--urls", urls }
            : new[] { "--urls", urls, "--min-client-version", minClientVersion });

    // ---- auth/register, auth/login, version: no token needed ----

    private static void MapAuth(WebApplication app, Store store)
    {
        app.MapGet("/api/version", () =>
            Json(new ServerVersionDto { Current = ServerVersion, Minimum = store.MinClientVersion }));

        app.MapPost("/api/auth/register", async (HttpContext ctx) =>
        {
            var dto = await Read<RegisterDto>(ctx.Request);
            if (dto == null) return AuthFail(400, "invalid_request", "A RegisterDto body is required.");
            if (Outdated(store, dto.ClientVersion) is { } outdated) return outdated;

            string name = dto.Username?.Trim(), email = dto.Email?.Trim();
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(dto.Password))
                return AuthFail(400, "invalid_request", "Username, Email and Password are required.");

            lock (store)
            {
                if (store.Users.Any(u => Same(u.Username, name)))
                    return AuthFail(409, "username_taken", $"The user name '{name}' is taken.");
                if (store.Users.Any(u => Same(u.Email, email)))
                    return AuthFail(409, "email_taken", $"The e-mail '{email}' is taken.");

                var user = new User
                {
                    Id = Guid.NewGuid(), Username = name, Email = email, PasswordHash = Hash(dto.Password),
                    CreatedAt = DateTime.UtcNow, Type = dto.Type, Language = dto.Language
                };
                store.Users.Add(user);
                return Json(new LoginResponse { Success = true, Message = "Registered.", UserId = user.Id, Role = user.Type });
            }
        });

        app.MapPost("/api/auth/login", async (HttpContext ctx) =>
        {
            var dto = await Read<LoginDto>(ctx.Request);
            if (dto == null) return AuthFail(400, "invalid_request", "A LoginDto body is required.");
            if (Outdated(store, dto.ClientVersion) is { } outdated) return outdated;

            string login = dto.UsernameOrEmail?.Trim();
            lock (store)
            {
                var user = store.Users.FirstOrDefault(u => Same(u.Username, login) || Same(u.Email, login));
                if (user == null || string.IsNullOrEmpty(dto.Password) || !Verify(dto.Password, user.PasswordHash))
                    return AuthFail(401, "invalid_credentials", "Wrong user name, e-mail or password.");

                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                store.Tokens[token] = user.Id;
                return Json(new LoginResponse { Success = true, Message = "Logged in.", Token = token, UserId = user.Id, Role = user.Type });
            }
        });
    }

    // The client's version compared as ClientVersion.IsAtLeast does; an older one is refused with HTTP 426.
    private static IResult Outdated(Store store, string clientVersion)
    {
        string minimum = store.MinClientVersion;
        if (!TryParseVersion(minimum, out var min)) return null;
        if (TryParseVersion(clientVersion, out var client) && client >= min) return null;
        return Json(new LoginResponse
        {
            Success = false, ErrorCode = "client_outdated", RequiredVersion = minimum,
            Message = $"Client version '{clientVersion ?? "(none)"}' is older than the required {minimum}."
        }, 426);
    }

    private static bool TryParseVersion(string value, out Version version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(value)) return false;
        string s = value.Trim();
        if (!s.Contains('.')) s += ".0";
        return Version.TryParse(s, out version);
    }

    // ---- everything else: "Authorization: Bearer <token>" with a token issued by auth/login ----

    private static void MapData(WebApplication app, Store store)
    {
        var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
        {
            string header = ctx.HttpContext.Request.Headers.Authorization;
            Guid userId = Guid.Empty;
            bool known = false;
            if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                lock (store) known = store.Tokens.TryGetValue(header.Substring(7).Trim(), out userId);
            if (!known) return Fail(401, "unauthorized", "A valid 'Authorization: Bearer <token>' header is required.");
            ctx.HttpContext.Items[UserKey] = userId;
            return await next(ctx);
        });

        api.MapGet("/tool-instances/current", (HttpContext ctx) =>
        {
            lock (store)
            {
                var data = store.For(UserOf(ctx));
                return data.Instance == null
                    ? Fail(404, "not_found", "The user has no active tool instance.")
                    : Json(FullInstance(data));
            }
        });

        // Creates or replaces the user's one tool instance (the client's ToolInstance, all its flags kept).
        api.MapPost("/tool-instances", async (HttpContext ctx) =>
        {
            var body = await Read<JObject>(ctx.Request);
            if (body == null) return Fail(400, "invalid_request", "A ToolInstance body is required.");
            Guid userId = UserOf(ctx);
            lock (store)
            {
                var data = store.For(userId);
                Guid id = GuidOf(body["Id"]);
                if (id == Guid.Empty) id = data.Instance != null ? GuidOf(data.Instance["Id"]) : Guid.NewGuid();
                body["Id"] = id;
                body["HostId"] = userId;
                if (string.IsNullOrEmpty((string)body["Status"])) body["Status"] = "Active";
                // The RENRIRENs the client lists belong to this instance from now on.
                foreach (var token in body["RENRIRENIds"] as JArray ?? new JArray())
                    if (data.Renrirens.TryGetValue(GuidOf(token), out var renriren))
                        renriren.ToolInstanceId = id;
                data.Instance = body;
                return Json(FullInstance(data));
            }
        });

        api.MapPost("/diary", async (HttpContext ctx) =>
        {
            var diary = await Read<Diary>(ctx.Request);
            if (diary == null) return Fail(400, "invalid_request", "A Diary body is required.");
            Guid userId = UserOf(ctx);
            lock (store)
            {
                var data = store.For(userId);
                if (diary.Id == Guid.Empty) diary.Id = Guid.NewGuid();
                diary.HostId = userId;
                diary.Pages = (diary.Pages ?? new List<DiaryPage>()).Where(p => p != null).ToList();
                data.Diaries[diary.Id] = diary;
                data.LastDiaryId = diary.Id;
                return Json(diary);
            }
        });

        // A new RENRIREN of a tool instance, with its (empty) holo map and exchange analysis.
        api.MapPost("/vnas", async (HttpContext ctx) =>
        {
            var dto = await Read<CreateRenrirenDto>(ctx.Request);
            if (dto == null) return Fail(400, "invalid_request", "A CreateRenrirenDto body is required.");
            Guid userId = UserOf(ctx);
            lock (store)
            {
                var data = store.For(userId);
                if (data.Instance == null || GuidOf(data.Instance["Id"]) != dto.ToolInstanceId)
                    return Fail(404, "not_found", $"The user has no tool instance {dto.ToolInstanceId}.");
                if (data.Renrirens.TryGetValue(dto.RENRIRENId, out var existing) && existing.ToolInstanceId == dto.ToolInstanceId)
                    return Json(existing);

                var now = DateTime.UtcNow;
                var map = new HoloMap { Id = Guid.NewGuid(), CreatedAt = now, OwnerId = userId };
                var exchange = new ExchangeAnalysis { Id = Guid.NewGuid(), CreatedAt = now, OwnerId = userId };
                var renriren = new Renriren
                {
                    Id = dto.RENRIRENId == Guid.Empty || existing != null ? Guid.NewGuid() : dto.RENRIRENId,
                    CreatedAt = now, OwnerId = userId, ToolInstanceId = dto.ToolInstanceId,
                    HoloMapId = map.Id, ExchangeAnalysisId = exchange.Id
                };
                data.Maps[map.Id] = map;
                data.Exchanges[exchange.Id] = exchange;
                data.Renrirens[renriren.Id] = renriren;
                return Json(renriren);
            }
        });

        // Saves the whole map: the roles and flows sent replace those stored.
        api.MapPost("/holo-maps/upsert", async (HttpContext ctx) =>
        {
            var dto = await Read<HoloMap>(ctx.Request);
            if (dto == null || dto.Id == Guid.Empty) return Fail(400, "invalid_request", "A FullHoloMapDto with an Id is required.");
            Guid userId = UserOf(ctx);
            lock (store)
            {
                var data = store.For(userId);
                if (!data.Maps.TryGetValue(dto.Id, out var map)) return Fail(404, "not_found", $"No holo map {dto.Id}.");
                var now = DateTime.UtcNow;
                map.Roles = Merge(map.Roles, dto.Roles, userId, now);
                map.Flows = Merge(map.Flows, dto.Flows, userId, now);
                return Json(map);
            }
        });

        MapCreate(api, store, "/exchange-analyses", d => d.Exchanges, r => r.ExchangeAnalysisId, (r, id) => r.ExchangeAnalysisId = id);

        api.MapPost("/exchange-analyses/upsert", async (HttpContext ctx) =>
        {
            var dto = await Read<FullExchangeAnalysisDto>(ctx.Request);
            if (dto == null || dto.Id == Guid.Empty) return Fail(400, "invalid_request", "A FullExchangeAnalysisDto with an Id is required.");
            lock (store)
            {
                var data = store.For(UserOf(ctx));
                if (!data.Exchanges.TryGetValue(dto.Id, out var analysis)) return Fail(404, "not_found", $"No exchange analysis {dto.Id}.");
                analysis.Sources = (dto.Sources ?? new List<Role>()).Where(r => r != null).Select(r => r.Id).Distinct().ToList();
                analysis.Sinks = (dto.Sinks ?? new List<Role>()).Where(r => r != null).Select(r => r.Id).Distinct().ToList();
                analysis.SourceReasons = dto.SourceReasons ?? new Dictionary<string, string>();
                analysis.SinkReasons = dto.SinkReasons ?? new Dictionary<string, string>();
                analysis.QuestionAnswers = dto.QuestionAnswers ?? new Dictionary<int, string>();
                analysis.UpdatedAt = DateTime.UtcNow;
                return Json(FullExchange(data, analysis));
            }
        });

        MapRowAnalysis(api, store, "/impact-analyses", d => d.Impacts, r => r.ImpactAnalysisId, (r, id) => r.ImpactAnalysisId = id);
        MapRowAnalysis(api, store, "/value-creation-analysis", d => d.ValueCreations, r => r.ValueCreationAnalysisId, (r, id) => r.ValueCreationAnalysisId = id);
        MapRowAnalysis(api, store, "/new-flow-creation-analyses", d => d.NewFlowCreations, r => r.NewFlowCreationAnalysisId, (r, id) => r.NewFlowCreationAnalysisId = id);

        // Deletes everything but the user accounts (and their tokens).
        api.MapDelete("/dev/wipe-database", () =>
        {
            lock (store) store.Data.Clear();
            return Results.Ok();
        });
    }

    // POST {path} with { RenrirenId }: the RENRIREN's analysis of this kind, created when it has none.
    private static void MapCreate<T>(RouteGroupBuilder api, Store store, string path, Func<UserData, Dictionary<Guid, T>> table,
        Func<Renriren, Guid> linked, Action<Renriren, Guid> link) where T : Entity, new()
    {
        api.MapPost(path, async (HttpContext ctx) =>
        {
            var dto = await Read<CreateAnalysisDto>(ctx.Request);
            if (dto == null) return Fail(400, "invalid_request", "A body { RenrirenId } is required.");
            Guid userId = UserOf(ctx);
            lock (store)
            {
                var data = store.For(userId);
                if (!data.Renrirens.TryGetValue(dto.RenrirenId, out var renriren))
                    return Fail(404, "not_found", $"No RENRIREN {dto.RenrirenId}.");
                if (table(data).TryGetValue(linked(renriren), out var existing)) return Json(existing);

                var now = DateTime.UtcNow;
                var analysis = new T { Id = Guid.NewGuid(), CreatedAt = now, OwnerId = userId };
                table(data)[analysis.Id] = analysis;
                link(renriren, analysis.Id);
                renriren.UpdatedAt = now;
                return Json(analysis);
            }
        });
    }

    // Create, GET {id}, POST {id}/rows (AddRowToAnalysisDto), DELETE {id}/rows/{rowId}.
    private static void MapRowAnalysis<T>(RouteGroupBuilder api, Store store, string path, Func<UserData, Dictionary<Guid, T>> table,
        Func<Renriren, Guid> linked, Action<Renriren, Guid> link) where T : RowAnalysis, new()
    {
        MapCreate(api, store, path, table, linked, link);

        api.MapGet(path + "/{id:guid}", (Guid id, HttpContext ctx) =>
        {
            lock (store)
                return table(store.For(UserOf(ctx))).TryGetValue(id, out var analysis)
                    ? Json(analysis)
                    : Fail(404, "not_found", $"No analysis {id}.");
        });

        api.MapPost(path + "/{id:guid}/rows", async (Guid id, HttpContext ctx) =>
        {
            var dto = await Read<AddRowToAnalysisDto>(ctx.Request);
            if (dto == null) return Fail(400, "invalid_request", "An AddRowToAnalysisDto body is required.");
            Guid userId = UserOf(ctx);
            lock (store)
            {
                if (!table(store.For(userId)).TryGetValue(id, out var analysis)) return Fail(404, "not_found", $"No analysis {id}.");
                var row = new TableRowFilled
                {
                    Id = Guid.NewGuid(), FlowId = dto.FlowId, RowLabel = dto.RowLabel ?? string.Empty,
                    Index = analysis.Rows.Count, Values = dto.Values ?? new Dictionary<int, string>()
                };
                analysis.Rows.Add(row);
                analysis.Touch(userId, DateTime.UtcNow);
                return Json(row);
            }
        });

        api.MapDelete(path + "/{id:guid}/rows/{rowId:guid}", (Guid id, Guid rowId, HttpContext ctx) =>
        {
            Guid userId = UserOf(ctx);
            lock (store)
            {
                if (!table(store.For(userId)).TryGetValue(id, out var analysis)) return Fail(404, "not_found", $"No analysis {id}.");
                if (analysis.Rows.RemoveAll(r => r.Id == rowId) == 0) return Fail(404, "not_found", $"No row {rowId} in analysis {id}.");
                for (int i = 0; i < analysis.Rows.Count; i++) analysis.Rows[i].Index = i;
                analysis.Touch(userId, DateTime.UtcNow);
                return Results.Ok();
            }
        });
    }

    // ---- answers built from the store ----

    // The client's FullToolInstanceDto: the stored instance with its diary and its RENRIRENs.
    private static JObject FullInstance(UserData data)
    {
        var dto = (JObject)data.Instance.DeepClone();
        Guid instanceId = GuidOf(dto["Id"]);
        Guid diaryId = GuidOf(dto["DiaryId"]);
        dto.Remove("DiaryId");
        dto.Remove("RENRIRENIds");
        var diary = data.Diaries.GetValueOrDefault(diaryId)
                    ?? (data.LastDiaryId is { } last ? data.Diaries.GetValueOrDefault(last) : null);
        dto["Diary"] = diary == null ? JValue.CreateNull() : JToken.FromObject(diary);
        dto["VNAs"] = JArray.FromObject(data.Renrirens.Values
            .Where(r => r.ToolInstanceId == instanceId)
            .OrderBy(r => r.CreatedAt)
            .Select(r => new FullRenrirenDto
            {
                Id = r.Id,
                HoloMap = data.Maps.GetValueOrDefault(r.HoloMapId),
                ExchangeAnalysis = data.Exchanges.TryGetValue(r.ExchangeAnalysisId, out var ex) ? FullExchange(data, ex) : null,
                ImpactAnalysis = data.Impacts.GetValueOrDefault(r.ImpactAnalysisId),
                ValueCreationAnalysis = data.ValueCreations.GetValueOrDefault(r.ValueCreationAnalysisId),
                NewFlowCreationAnalysis = data.NewFlowCreations.GetValueOrDefault(r.NewFlowCreationAnalysisId)
            }));
        if (dto["SeenRenrirenTutorials"] is not JArray) dto["SeenRenrirenTutorials"] = new JArray();
        if (dto["Collabs"] is not JArray) dto["Collabs"] = new JArray();
        return dto;
    }

    // Sources and sinks resolved to the roles of the RENRIREN's map; ids no longer on the map are left out.
    private static FullExchangeAnalysisDto FullExchange(UserData data, ExchangeAnalysis analysis)
    {
        var renriren = data.Renrirens.Values.FirstOrDefault(r => r.ExchangeAnalysisId == analysis.Id);
        var roles = renriren != null && data.Maps.TryGetValue(renriren.HoloMapId, out var map) ? map.Roles : new List<Role>();
        List<Role> Resolve(List<Guid> ids) => ids.Select(id => roles.FirstOrDefault(r => r.Id == id)).Where(r => r != null).ToList();
        return new FullExchangeAnalysisDto
        {
            Id = analysis.Id,
            Sources = Resolve(analysis.Sources),
            Sinks = Resolve(analysis.Sinks),
            SourceReasons = analysis.SourceReasons,
            SinkReasons = analysis.SinkReasons,
            QuestionAnswers = analysis.QuestionAnswers
        };
    }

    // The sent list replaces the stored one; known ids keep their CreatedAt, new ones get ids and timestamps.
    private static List<T> Merge<T>(List<T> stored, List<T> sent, Guid ownerId, DateTime now) where T : Entity
    {
        var result = new List<T>();
        foreach (var item in sent ?? new List<T>())
        {
            if (item == null) continue;
            if (item.Id == Guid.Empty) item.Id = Guid.NewGuid();
            if (result.Any(r => r.Id == item.Id)) continue;
            var before = stored.FirstOrDefault(s => s.Id == item.Id);
            item.CreatedAt = before?.CreatedAt ?? now;
            item.UpdatedAt = before == null ? null : now;
            item.OwnerId = ownerId;
            result.Add(item);
        }
        return result;
    }

    // ---- helpers ----

    private static Guid UserOf(HttpContext ctx) => (Guid)ctx.Items[UserKey];

    private static Guid GuidOf(JToken token) =>
        token is JValue { Value: Guid guid } ? guid
        : token?.Type == JTokenType.String && Guid.TryParse((string)token, out var id) ? id : Guid.Empty;

    private static bool Same(string a, string b) => a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static async Task<T> Read<T>(HttpRequest request) where T : class
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        string text = await reader.ReadToEndAsync();
        try { return JsonConvert.DeserializeObject<T>(text); }
        catch (JsonException) { return null; }
    }

    private static IResult Json(object value, int status = 200) =>
        Results.Content(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8, status);

    private static IResult Fail(int status, string code, string message) =>
        Json(new ApiError { Success = false, ErrorCode = code, Message = message }, status);

    private static IResult AuthFail(int status, string code, string message) =>
        Json(new LoginResponse { Success = false, ErrorCode = code, Message = message }, status);

    private static string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
    }

    private static bool Verify(string password, string stored)
    {
        string[] parts = stored.Split(':');
        byte[] salt = Convert.FromBase64String(parts[0]), expected = Convert.FromBase64String(parts[1]);
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}

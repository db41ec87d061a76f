// Stand-in for the game's backend server, which cannot be had here: what it stores and the JSON shapes it reads
// and writes. Property names are those of the client's DTOs/models (PascalCase, as Newtonsoft writes them).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend;

// ---- Auth (client: RegisterDto, LoginDto, LoginResponse, ServerVersionDto) ----

internal sealed class RegisterDto
{
    public string Username { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public JToken Type { get; set; }      // RoleType, kept as the client sent it
    public JToken Language { get; set; }  // Language, kept as the client sent it
    public string ClientVersion { get; set; }
}

internal sealed class LoginDto
{
    public string UsernameOrEmail { get; set; }
    public string Password { get; set; }
    public string ClientVersion { get; set; }
}

// The answer of auth/register and auth/login, success or refusal.
internal sealed class LoginResponse
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Token { get; set; }
    public Guid? UserId { get; set; }
    public JToken Role { get; set; }
    public string ErrorCode { get; set; }
    public string RequiredVersion { get; set; }
}

// The error answer of every other endpoint.
internal sealed class ApiError
{
    public bool Success { get; set; }
    public string ErrorCode { get; set; }
    public string Message { get; set; }
}

internal sealed class ServerVersionDto
{
    public string Current { get; set; }
    public string Minimum { get; set; }
}

internal sealed class User
{
    public Guid Id { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
    public string PasswordHash { get; set; }
    public DateTime CreatedAt { get; set; }
    public JToken Type { get; set; }
    public JToken Language { get; set; }
}

// ---- Entities (client: Role, Flow, FullHoloMapDto, RENRIREN, ExchangeAnalysis, ImpactAnalysis, ...) ----

internal abstract class Entity
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public Guid OwnerId { get; set; }
}

internal sealed class Role : Entity
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; }
    public Guid CollabId { get; set; }
    public bool IsYou { get; set; }
    public float MapX { get; set; }
    public float MapY { get; set; }
    public string TintColor { get; set; }
}

internal sealed class Flow : Entity
{
    public Guid FromRoleId { get; set; }
    public Guid ToRoleId { get; set; }
    public string Label { get; set; }
    public bool IsTangible { get; set; }
    public bool IsNew { get; set; }
    public bool IsFullfilled { get; set; }
}

// Stored and answered as the client's FullHoloMapDto.
internal sealed class HoloMap
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid OwnerId { get; set; }
    public List<Role> Roles { get; set; } = new();
    public List<Flow> Flows { get; set; } = new();
}

// The client's RENRIREN; the analysis ids stay Guid.Empty until the analysis is created.
internal sealed class Renriren : Entity
{
    public int Principle { get; set; }
    public Guid HoloMapId { get; set; }
    public Guid ExchangeAnalysisId { get; set; }
    public Guid ImpactAnalysisId { get; set; }
    public Guid ValueCreationAnalysisId { get; set; }
    public Guid NewFlowCreationAnalysisId { get; set; }

    [JsonIgnore] public Guid ToolInstanceId { get; set; }
}

internal sealed class CreateRenrirenDto
{
    public Guid ToolInstanceId { get; set; }
    public Guid RENRIRENId { get; set; }
}

// CreateExchangeAnalysisDto, CreateImpactAnalysisDto, CreateValueCreationAnalysisDto, CreateNewFlowCreationAnalysisDto.
internal sealed class CreateAnalysisDto
{
    public Guid RenrirenId { get; set; }
}

// Stored shape, answered by POST api/exchange-analyses (client: ExchangeAnalysis).
internal sealed class ExchangeAnalysis : Entity
{
    public List<Guid> Sources { get; set; } = new();
    public List<Guid> Sinks { get; set; } = new();
    public Dictionary<string, string> SourceReasons { get; set; } = new();
    public Dictionary<string, string> SinkReasons { get; set; } = new();
    public Dictionary<int, string> QuestionAnswers { get; set; } = new();
}

// Sources and sinks as the roles of the map (client: FullExchangeAnalysisDto).
internal sealed class FullExchangeAnalysisDto
{
    public Guid Id { get; set; }
    public List<Role> Sources { get; set; } = new();
    public List<Role> Sinks { get; set; } = new();
    public Dictionary<string, string> SourceReasons { get; set; } = new();
    public Dictionary<string, string> SinkReasons { get; set; } = new();
    public Dictionary<int, string> QuestionAnswers { get; set; } = new();
}

// The client's ValueCreationAnalysis and NewFlowCreationAnalysis.
internal class RowAnalysis : Entity
{
    public List<TableRowFilled> Rows { get; set; } = new();

    public virtual void Touch(Guid userId, DateTime now) => UpdatedAt = now;
}

internal sealed class ImpactAnalysis : RowAnalysis
{
    public DateTime? LastModifiedAt { get; set; }
    public Guid? LastModifierId { get; set; }

    public override void Touch(Guid userId, DateTime now)
    {
        base.Touch(userId, now);
        LastModifiedAt = now;
        LastModifierId = userId;
    }
}

internal sealed class TableRowFilled
{
    public Guid Id { get; set; }
    public Guid FlowId { get; set; }
    public string RowLabel { get; set; } = string.Empty;
    public int Index { get; set; }
    public Dictionary<int, string> Values { get; set; } = new();
}

internal sealed class AddRowToAnalysisDto
{
    public Guid FlowId { get; set; }
    public string RowLabel { get; set; }
    public Dictionary<int, string> Values { get; set; }
}

internal sealed class FullRenrirenDto
{
    public Guid Id { get; set; }
    public HoloMap HoloMap { get; set; }
    public FullExchangeAnalysisDto ExchangeAnalysis { get; set; }
    public ImpactAnalysis ImpactAnalysis { get; set; }
    public RowAnalysis ValueCreationAnalysis { get; set; }
    public RowAnalysis NewFlowCreationAnalysis { get; set; }
}

internal sealed class Diary
{
    public Guid Id { get; set; }
    public Guid HostId { get; set; }
    public List<DiaryPage> Pages { get; set; } = new();
}

internal sealed class DiaryPage
{
    public string Problem { get; set; }
    public DateTime? ProblemEnteredAt { get; set; }
    public string Question { get; set; }
    public DateTime? QuestionEnteredAt { get; set; }
    public string AudioFileName { get; set; }
    public string ContextAudioPath { get; set; }
    public string ContextAudioContent { get; set; }
    public DateTime? AudioEnteredAt { get; set; }
}

// ---- The in-memory database: accounts and tokens, and each account's data. Guarded by locking the Store. ----

internal sealed class Store
{
    public string MinClientVersion;
    public readonly List<User> Users = new();
    public readonly Dictionary<string, Guid> Tokens = new();
    public readonly Dictionary<Guid, UserData> Data = new();

    public UserData For(Guid userId) => Data.TryGetValue(userId, out var d) ? d : Data[userId] = new UserData();
}

internal sealed class UserData
{
    // The ToolInstance as the client posted it (all its progress flags), with Id and HostId set by the server.
    public JObject Instance;
    public Guid? LastDiaryId;
    public readonly Dictionary<Guid, Diary> Diaries = new();
    public readonly Dictionary<Guid, Renriren> Renrirens = new();
    public readonly Dictionary<Guid, HoloMap> Maps = new();
    public readonly Dictionary<Guid, ExchangeAnalysis> Exchanges = new();
    public readonly Dictionary<Guid, ImpactAnalysis> Impacts = new();
    public readonly Dictionary<Guid, RowAnalysis> ValueCreations = new();
    public readonly Dictionary<Guid, RowAnalysis> NewFlowCreations = new();
}

// Stand-in written for this project's tests: the in-memory state of the stand-in service, which tests read and configure.
// Written from the callers (PrinetorWorker, HubSpotWorker), not from any product source.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceStandIn;

/// <summary>
/// Everything the stand-in knows. Configuration properties may be changed at any time; the recorded lists are
/// appended to under <see cref="Gate"/> and are meant to be read once the client call under test has returned.
/// </summary>
public sealed class StandInState
{
    /// <summary>A schema text that is valid JSON but not a readable JSON schema (unknown "type").</summary>
    public const string UnreadableSchemaText = "{\"type\":\"no-such-type\"}";
    public const string DefaultMasterSchemaText =
        "{\"type\":\"object\",\"required\":[\"mail\"],\"properties\":{\"mail\":{\"type\":\"string\",\"minLength\":3},\"title\":{\"type\":\"string\",\"minLength\":1}}}";

    public object Gate { get; } = new();

    public StandInState() => Reset();

    // ---- configuration ----
    public Guid OrganizationGuid { get; set; }
    public string OrganizationName { get; set; } = "";
    public string[] Scopes { get; set; } = [];
    public string[] Features { get; set; } = [];
    /// <summary>Lifetime of access tokens from email or device-code sign-in; zero or negative gives an already-expired token.</summary>
    public TimeSpan AccessTokenLifetime { get; set; }
    /// <summary>Lifetime of access tokens from a refresh; null means <see cref="AccessTokenLifetime"/>.</summary>
    public TimeSpan? RefreshedAccessTokenLifetime { get; set; }
    public TimeSpan RefreshTokenLifetime { get; set; }
    public bool EmailVerified { get; set; }
    public bool Licensed { get; set; }

    /// <summary>schemas/default: the org's own audience (audienceId = OrganizationGuid) comes first when IncludeMasterAudience.</summary>
    public bool IncludeMasterAudience { get; set; }
    /// <summary>Raw text put verbatim as the master audience's "audienceSchema" value (may be anything, even invalid JSON).</summary>
    public string MasterSchemaText { get; set; } = "";
    public string[] MasterScopes { get; set; } = [];
    public List<AudienceConfig> ExtraAudiences { get; } = [];
    public string[] Identifiers { get; set; } = [];
    public string Resource { get; set; } = "";

    public DateTime? DailyRunTime { get; set; }
    public bool StoreProfileData { get; set; }

    public string QueueHostName { get; set; } = "";
    public string QueueVirtualHost { get; set; } = "";
    public string QueueUserName { get; set; } = "";
    public string QueuePassword { get; set; } = "";
    public string QueueConnectionString { get; set; } = "";

    // ---- recorded ----
    public List<AuditState> Audits { get; } = [];
    public List<ProfileBatch> ProfileBatches { get; } = [];
    public List<DeviceState> Devices { get; } = [];
    public List<HubSpotPost> HubSpotPosts { get; } = [];
    public List<TokenGrant> TokenGrants { get; } = [];
    public List<RequestRecord> Requests { get; } = [];
    public List<RefusalRule> Refusals { get; } = [];

    public AuditState? Audit(string id) { lock (Gate) return Audits.FirstOrDefault(a => a.Id == id); }

    /// <summary>
    /// Refuse calls whose method matches (case-insensitive; "*" for any) and whose path starts with pathPrefix
    /// (leading "/" optional, case-insensitive): the first skipCount matching calls pass, then the next
    /// <paramref name="times"/> get <paramref name="status"/> with {"description","message"} and an x-hyper-request-id header.
    /// </summary>
    public RefusalRule RefuseNext(string method, string pathPrefix, int skipCount = 0, int status = 500,
        string description = "Refused by the stand-in", string message = "The stand-in was told to refuse this call", int times = 1,
        string? requestId = null)
    {
        var rule = new RefusalRule
        {
            Method = method, PathPrefix = "/" + pathPrefix.TrimStart('/'), SkipRemaining = skipCount, TimesRemaining = times,
            Status = status, Description = description, Message = message, RequestId = requestId
        };
        lock (Gate) Refusals.Add(rule);
        return rule;
    }

    /// <summary>Forgets everything recorded and every refusal rule, and restores the default configuration.</summary>
    public void Reset()
    {
        lock (Gate)
        {
            OrganizationGuid = Guid.Parse("6f1d2c3b-4a5e-4f60-8a7b-9c0d1e2f3a4b");
            OrganizationName = "Stand-In Organization";
            Scopes = ["audits:write", "profiles:write", "devices:manage"];
            Features = ["audit", "profiles"];
            AccessTokenLifetime = TimeSpan.FromHours(1);
            RefreshedAccessTokenLifetime = null;
            RefreshTokenLifetime = TimeSpan.FromDays(30);
            EmailVerified = Licensed = true;
            IncludeMasterAudience = true;
            MasterSchemaText = DefaultMasterSchemaText;
            MasterScopes = [];
            Identifiers = ["manager", "title"];
            Resource = "aduser";
            DailyRunTime = null;
            StoreProfileData = true;
            QueueHostName = "127.0.0.1";
            QueueVirtualHost = "/";
            QueueUserName = "device";
            QueuePassword = "device-secret";
            QueueConnectionString = "amqp://device:device-secret@127.0.0.1:5672/";
            ExtraAudiences.Clear(); Audits.Clear(); ProfileBatches.Clear(); Devices.Clear(); HubSpotPosts.Clear();
            TokenGrants.Clear(); Requests.Clear(); Refusals.Clear();
        }
    }

    // ---- tokens ----
    public JsonObject Claims(string user, string typ, TimeSpan lifetime, string? deviceId = null)
    {
        var now = DateTimeOffset.UtcNow;
        var claims = new JsonObject
        {
            ["iss"] = "service-stand-in", ["typ"] = typ, ["jti"] = Guid.NewGuid().ToString(),
            ["org"] = OrganizationGuid.ToString(), ["org_name"] = OrganizationName, ["user"] = user,
            ["scopes"] = new JsonArray(Scopes.Select(s => (JsonNode?)s).ToArray()),
            ["features"] = new JsonArray(Features.Select(s => (JsonNode?)s).ToArray()),
            ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = now.Add(lifetime).ToUnixTimeSeconds()
        };
        if (deviceId != null) claims["device"] = deviceId;
        return claims;
    }

    public string IssueAccessToken(string user, string? deviceId = null, TimeSpan? lifetime = null) =>
        Tokens.Sign(Claims(user, "access", lifetime ?? AccessTokenLifetime, deviceId));

    public string IssueRefreshToken(string user, string? deviceId = null, TimeSpan? lifetime = null) =>
        Tokens.Sign(Claims(user, "refresh", lifetime ?? RefreshTokenLifetime, deviceId));

    internal RefusalRule? TakeRefusal(string method, string path)
    {
        lock (Gate)
            foreach (var r in Refusals)
            {
                if (r.TimesRemaining <= 0) continue;
                if (r.Method != "*" && !string.Equals(r.Method, method, StringComparison.OrdinalIgnoreCase)) continue;
                if (!path.StartsWith(r.PathPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (r.SkipRemaining > 0) { r.SkipRemaining--; continue; }
                r.TimesRemaining--;
                r.Refused++;
                return r;
            }
        return null;
    }
}

public sealed class AudienceConfig
{
    public string AudienceId { get; set; } = Guid.NewGuid().ToString();
    public string SchemaText { get; set; } = StandInState.DefaultMasterSchemaText;
    public string[] Scopes { get; set; } = [];
}

public sealed class AuditState
{
    public string Id { get; init; } = "";
    public string? Type { get; set; }
    public string StartTime { get; init; } = "";
    /// <summary>RUNNING until a PATCH sets it (FINISHED / FAILED).</summary>
    public string State { get; set; } = "RUNNING";
    public long? RecordCount { get; set; }
    public long? AuditRecordCount { get; set; }
    public long? UploadedRecordCount { get; set; }
    public long? UploadedPageCount { get; set; }
    /// <summary>The body of POST /audits (type, audiences, identifierProperties).</summary>
    public JsonElement CreateRequest { get; init; }
    public List<JsonElement> Patches { get; } = [];
    public List<RecordBatch> Batches { get; } = [];
    public List<JsonElement> Records => Batches.SelectMany(b => b.Records).ToList();
}

public sealed class RecordBatch
{
    public string Json { get; init; } = "";
    public bool Gzipped { get; init; }
    public List<JsonElement> Records { get; init; } = [];
}

public sealed class ProfileBatch
{
    public string? BatchId { get; init; }
    public string Json { get; init; } = "";
    public bool Gzipped { get; init; }
    public List<JsonElement> Users { get; init; } = [];
}

public sealed class DeviceState
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Code { get; set; } = "";
    public string CreatedAt { get; init; } = DateTime.UtcNow.ToString("o");
    /// <summary>The "user" claim of whoever asked for the code.</summary>
    public string? CreatedBy { get; init; }
    public bool Activated { get; set; }
    public string? AdServer { get; set; }
    public List<HeartbeatRecord> Heartbeats { get; } = [];
}

public sealed record HeartbeatRecord(string? Client, string? Version, string? SessionId, string Timestamp);

public sealed record HubSpotPost(string PortalId, string FormGuid, string? ContentType, Dictionary<string, string> Fields);

/// <summary>Kind is "email", "code" or "refresh"; Value the email, code or refresh token; Status the HTTP answer.</summary>
public sealed record TokenGrant(string Kind, string? Value, int Status);

public sealed class RequestRecord
{
    public string Method { get; init; } = "";
    public string Path { get; init; } = "";
    public string Query { get; init; } = "";
    public int Status { get; set; }
    public bool Refused { get; set; }
    /// <summary>The x-hyper-request-id this stand-in answered with.</summary>
    public string ResponseRequestId { get; init; } = "";
    public string? ClientRequestId { get; init; }
    public string? SessionId { get; init; }
    public string? Client { get; init; }
    public string? ClientVersion { get; init; }
    public string? Authorization { get; init; }
    public string? ContentEncoding { get; init; }
}

public sealed class RefusalRule
{
    public string Method { get; init; } = "*";
    public string PathPrefix { get; init; } = "/";
    public int SkipRemaining { get; set; }
    public int TimesRemaining { get; set; }
    public int Status { get; init; } = 500;
    public string Description { get; init; } = "";
    public string Message { get; init; } = "";
    /// <summary>When set, the x-hyper-request-id answered on refusal; otherwise a fresh one.</summary>
    public string? RequestId { get; init; }
    public int Refused { get; set; }
}

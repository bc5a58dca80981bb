// Stand-in written for this project's tests: the routes of the cloud service PrinetorWorker talks to and of the
// HubSpot form post HubSpotWorker makes. Written from those callers, not from any product source.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ServiceStandIn;

/// <summary>Starts the stand-in in-process (tests) or from the command line (Program).</summary>
public static class Host
{
    public const string PublicKeyPath = "/files/certs/public-prod.xml";

    /// <summary>Builds and starts the stand-in on url (e.g. "http://127.0.0.1:5099"; port 0 picks a free one, see <see cref="BaseUrl"/>).</summary>
    public static WebApplication Start(string url, StandInState? state = null)
    {
        var app = Build([], url, state ?? new StandInState());
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    public static StandInState State(WebApplication app) => app.Services.GetRequiredService<StandInState>();

    /// <summary>The address actually bound, without a trailing slash.</summary>
    public static string BaseUrl(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');

    public static WebApplication Build(string[] args, string? url, StandInState state)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(Host).Assembly.GetName().Name });
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        if (url != null) builder.WebHost.UseUrls(url);
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        app.Use(async (ctx, next) => await Track(ctx, next, state));
        Map(app, state);
        return app;
    }

    // Every answer carries one x-hyper-request-id; calls are logged and checked against the refusal rules.
    private static async Task Track(HttpContext ctx, RequestDelegate next, StandInState s)
    {
        var req = ctx.Request;
        var path = req.Path.Value ?? "/";
        if (path.StartsWith("/_standin")) { await next(ctx); return; }
        var rule = s.TakeRefusal(req.Method, path);
        var rec = new RequestRecord
        {
            Method = req.Method, Path = path, Query = req.QueryString.Value ?? "",
            ResponseRequestId = rule?.RequestId ?? "standin-" + Guid.NewGuid().ToString("N"),
            ClientRequestId = Header(req, "x-hyper-request-id"), SessionId = Header(req, "x-hyper-session-id"),
            Client = Header(req, "x-hyper-client"), ClientVersion = Header(req, "x-hyper-client-version"),
            Authorization = Header(req, "Authorization"), ContentEncoding = Header(req, "Content-Encoding")
        };
        lock (s.Gate) s.Requests.Add(rec);
        ctx.Response.Headers["x-hyper-request-id"] = rec.ResponseRequestId;
        if (rule != null)
        {
            rec.Refused = true;
            await Err(rule.Status, rule.Description, rule.Message).ExecuteAsync(ctx);
        }
        else await next(ctx);
        rec.Status = ctx.Response.StatusCode;
    }

    private static void Map(WebApplication app, StandInState s)
    {
        app.MapGet("/", () => "service stand-in");
        app.MapGet(PublicKeyPath, () => Results.Text(Tokens.PublicKeyXml, "application/xml"));

        // ---- sign-in: {"email"} | {"code"} | {"refreshToken"} ----
        app.MapPost("/auth/token", async (HttpContext ctx) =>
        {
            var body = (await ReadJson(ctx.Request)).Json;
            string? Str(string n) => body is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            IResult Grant(string kind, string? value, int status, IResult result)
            {
                lock (s.Gate) s.TokenGrants.Add(new TokenGrant(kind, value, status));
                return result;
            }
            if (Str("refreshToken") is { } rt)
            {
                var claims = Tokens.Validate(rt, out var error);
                if (claims == null) return Grant("refresh", rt, 401, Err(401, "Unauthorized", error));
                if ((string?)claims["typ"] != "refresh") return Grant("refresh", rt, 401, Err(401, "Unauthorized", "Not a refresh token"));
                var access = s.IssueAccessToken((string)claims["user"]!, (string?)claims["device"], s.RefreshedAccessTokenLifetime ?? s.AccessTokenLifetime);
                return Grant("refresh", rt, 200, TokenAnswer(s, access, null));
            }
            if (Str("code") is { } code)
            {
                DeviceState? d;
                lock (s.Gate) d = s.Devices.FirstOrDefault(x => x.Code == code);
                if (d == null) return Grant("code", code, 400, Err(400, "Invalid code", "The device code is unknown or has been replaced"));
                d.Activated = true;
                var user = d.CreatedBy ?? "device";
                return Grant("code", code, 200, TokenAnswer(s, s.IssueAccessToken(user, d.Id), s.IssueRefreshToken(user, d.Id)));
            }
            if (Str("email") is { } email)
            {
                if (!email.Contains('@')) return Grant("email", email, 400, Err(400, "Invalid email", "The email address is not valid"));
                return Grant("email", email, 200, TokenAnswer(s, s.IssueAccessToken(email), s.IssueRefreshToken(email)));
            }
            return Grant("unknown", null, 400, Err(400, "Bad request", "Expected a JSON object with email, code or refreshToken"));
        });

        // ---- device codes and connections (user token) ----
        app.MapGet("/auth/code", (HttpContext ctx, string? replaceDeviceId) => Authed(ctx, claims =>
        {
            var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
            lock (s.Gate)
            {
                if (!string.IsNullOrEmpty(replaceDeviceId))
                {
                    var d = s.Devices.FirstOrDefault(x => x.Id == replaceDeviceId);
                    if (d == null) return Err(404, "Not found", $"No device {replaceDeviceId}");
                    d.Code = code;
                    d.Activated = false;
                }
                else s.Devices.Add(new DeviceState { Code = code, CreatedBy = (string?)claims["user"] });
            }
            return Results.Json(new { code });
        }));
        app.MapGet("/orgs/current/connections", (HttpContext ctx) => Authed(ctx, _ =>
        {
            lock (s.Gate)
                return Results.Json(new
                {
                    connections = s.Devices.Select(d => new
                    {
                        id = d.Id, createdAt = d.CreatedAt, code = d.Code, domainController = d.AdServer,
                        lastHeartbeat = d.Heartbeats.Count == 0 ? null
                            : new { client = d.Heartbeats[^1].Client, version = d.Heartbeats[^1].Version, timestamp = d.Heartbeats[^1].Timestamp }
                    }).ToArray()
                });
        }));
        app.MapGet("/orgs/current/settings", (HttpContext ctx) => Authed(ctx, _ =>
            Results.Json(new { settings = new { dailyRunTime = s.DailyRunTime, storeProfileData = s.StoreProfileData } })));

        // ---- the current device (device token, from a device code) ----
        app.MapPatch("/devices/current", async (HttpContext ctx) =>
        {
            var body = (await ReadJson(ctx.Request)).Json;
            return DeviceAuthed(ctx, s, d =>
            {
                if (body is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("adserver", out var v)) d.AdServer = v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                return Results.Json(new { id = d.Id, code = d.Code, adserver = d.AdServer });
            });
        });
        app.MapPost("/devices/heartbeat", (HttpContext ctx) => DeviceAuthed(ctx, s, d =>
        {
            var hb = new HeartbeatRecord(Header(ctx.Request, "x-hyper-client"), Header(ctx.Request, "x-hyper-client-version"),
                Header(ctx.Request, "x-hyper-session-id"), DateTime.UtcNow.ToString("o"));
            lock (s.Gate) d.Heartbeats.Add(hb);
            return Results.Json(new { timestamp = hb.Timestamp });
        }));
        app.MapGet("/devices/current/settings", (HttpContext ctx) => DeviceAuthed(ctx, s, _ => Results.Json(new
        {
            queueHostName = s.QueueHostName, queueVirtualHost = s.QueueVirtualHost, queueUserName = s.QueueUserName,
            queuePassword = s.QueuePassword, queueConnectionString = s.QueueConnectionString
        })));

        // ---- audiences: schemas are written verbatim, so a test can make them unreadable ----
        app.MapGet("/schemas/default", (HttpContext ctx) => Authed(ctx, _ =>
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                void Audience(string id, string schema, string[] scopes)
                {
                    w.WriteStartObject();
                    w.WriteString("audienceId", id);
                    w.WritePropertyName("audienceSchema");
                    w.WriteRawValue(schema, skipInputValidation: true);
                    w.WriteStartArray("scopes");
                    foreach (var sc in scopes) w.WriteStringValue(sc);
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteStartObject();
                w.WriteStartArray("identifiers");
                foreach (var i in s.Identifiers) w.WriteStringValue(i);
                w.WriteEndArray();
                w.WriteString("resource", s.Resource);
                w.WriteStartArray("audiences");
                if (s.IncludeMasterAudience) Audience(s.OrganizationGuid.ToString(), s.MasterSchemaText, s.MasterScopes);
                foreach (var a in s.ExtraAudiences) Audience(a.AudienceId, a.SchemaText, a.Scopes);
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return Results.Text(Encoding.UTF8.GetString(ms.ToArray()), "application/json");
        }));

        // ---- audits ----
        app.MapPost("/audits", async (HttpContext ctx) =>
        {
            var body = (await ReadJson(ctx.Request)).Json;
            return Authed(ctx, _ =>
            {
                if (body is not { ValueKind: JsonValueKind.Object } o) return Err(400, "Bad request", "Expected a JSON object");
                var a = new AuditState
                {
                    Id = Guid.NewGuid().ToString(), StartTime = DateTime.UtcNow.ToString("o"), CreateRequest = o,
                    Type = o.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null
                };
                lock (s.Gate) s.Audits.Add(a);
                return Results.Json(AuditBody(a), statusCode: 201);
            });
        });
        app.MapPost("/audits/{id}/records", async (HttpContext ctx, string id) =>
        {
            var (body, text, gz) = await ReadJson(ctx.Request);
            return Authed(ctx, _ =>
            {
                var a = s.Audit(id);
                if (a == null) return Err(404, "Not found", $"No audit {id}");
                if (a.State != "RUNNING") return Err(409, "Conflict", $"Audit {id} is {a.State}");
                if (body is not { ValueKind: JsonValueKind.Array } arr) return Err(400, "Bad request", "Expected a JSON array of records (gzip allowed)");
                var batch = new RecordBatch { Json = text, Gzipped = gz, Records = arr.EnumerateArray().ToList() };
                lock (s.Gate) a.Batches.Add(batch);
                return Results.Json(new { accepted = batch.Records.Count });
            });
        });
        app.MapPatch("/audits/{id}", async (HttpContext ctx, string id) =>
        {
            var body = (await ReadJson(ctx.Request)).Json;
            return Authed(ctx, _ =>
            {
                var a = s.Audit(id);
                if (a == null) return Err(404, "Not found", $"No audit {id}");
                if (body is not { ValueKind: JsonValueKind.Object } o) return Err(400, "Bad request", "Expected a JSON object");
                lock (s.Gate)
                {
                    a.Patches.Add(o);
                    if (o.TryGetProperty("state", out var st) && st.ValueKind == JsonValueKind.String) a.State = st.GetString()!;
                    long? Num(string n, long? old) => o.TryGetProperty(n, out var v) ? (v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null) : old;
                    a.RecordCount = Num("recordCount", a.RecordCount);
                    a.AuditRecordCount = Num("auditRecordCount", a.AuditRecordCount);
                    a.UploadedRecordCount = Num("uploadedRecordCount", a.UploadedRecordCount);
                    a.UploadedPageCount = Num("uploadedPageCount", a.UploadedPageCount);
                }
                return Results.Json(AuditBody(a));
            });
        });

        // ---- profiles: gzip {"BatchID": guid, "Users": [...]} (property names matched case-insensitively) ----
        app.MapPut("/external-users/onpremises", async (HttpContext ctx) =>
        {
            var (body, text, gz) = await ReadJson(ctx.Request);
            return Authed(ctx, _ =>
            {
                if (body is not { ValueKind: JsonValueKind.Object } o) return Err(400, "Bad request", "Expected a JSON object (gzip allowed)");
                JsonElement? Prop(string n) => o.EnumerateObject().Where(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase)).Select(p => (JsonElement?)p.Value).FirstOrDefault();
                var users = Prop("users");
                if (users is not { ValueKind: JsonValueKind.Array } u) return Err(400, "Bad request", "Expected a Users array");
                var batch = new ProfileBatch { BatchId = Prop("batchid")?.ToString(), Json = text, Gzipped = gz, Users = u.EnumerateArray().ToList() };
                lock (s.Gate) s.ProfileBatches.Add(batch);
                return Results.Json(new { accepted = batch.Users.Count });
            });
        });

        // ---- HubSpot form post: form-urlencoded fields, 204 like HubSpot's forms endpoint ----
        app.MapPost("/uploads/form/v2/{portalId}/{formGuid}", async (HttpContext ctx, string portalId, string formGuid) =>
        {
            var fields = ctx.Request.HasFormContentType
                ? (await ctx.Request.ReadFormAsync()).ToDictionary(kv => kv.Key, kv => kv.Value.ToString())
                : new Dictionary<string, string>();
            lock (s.Gate) s.HubSpotPosts.Add(new HubSpotPost(portalId, formGuid, ctx.Request.ContentType, fields));
            // Every post is recorded and answered 204, whatever the portal and form ids. A body
            // that is not form content is stored with no fields and still gets 204. The real forms
            // endpoint answers 404 for a form it does not know.
            return Results.NoContent();
        });

        // ---- control routes for out-of-process use (not part of the imitated service) ----
        app.MapGet("/_standin/state", () =>
        {
            lock (s.Gate)
                return Results.Json(new
                {
                    organizationGuid = s.OrganizationGuid,
                    audits = s.Audits.Select(a => new { a.Id, a.Type, a.State, a.RecordCount, a.AuditRecordCount, a.UploadedRecordCount, a.UploadedPageCount,
                        batches = a.Batches.Count, records = a.Batches.Sum(b => b.Records.Count), gzippedBatches = a.Batches.Count(b => b.Gzipped) }),
                    profileBatches = s.ProfileBatches.Select(b => new { b.BatchId, users = b.Users.Count, b.Gzipped }),
                    devices = s.Devices.Select(d => new { d.Id, d.Code, d.Activated, d.AdServer, heartbeats = d.Heartbeats.Count, d.CreatedBy }),
                    hubSpotPosts = s.HubSpotPosts, tokenGrants = s.TokenGrants.Select(g => new { g.Kind, g.Status }),
                    requests = s.Requests.Select(r => new { r.Method, r.Path, r.Query, r.Status, r.Refused, r.ResponseRequestId })
                });
        });
        app.MapPost("/_standin/refuse", async (HttpContext ctx) =>
        {
            var o = (await ReadJson(ctx.Request)).Json ?? default;
            string? Str(string n) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            int? Int(string n) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;
            var rule = s.RefuseNext(Str("method") ?? "*", Str("pathPrefix") ?? "/", Int("skipCount") ?? 0, Int("status") ?? 500,
                Str("description") ?? "Refused by the stand-in", Str("message") ?? "The stand-in was told to refuse this call", Int("times") ?? 1, Str("requestId"));
            return Results.Json(rule);
        });
        app.MapPost("/_standin/config", async (HttpContext ctx) =>
        {
            var o = (await ReadJson(ctx.Request)).Json ?? default;
            if (o.ValueKind != JsonValueKind.Object) return Err(400, "Bad request", "Expected a JSON object");
            if (o.TryGetProperty("accessTokenLifetimeSeconds", out var v)) s.AccessTokenLifetime = TimeSpan.FromSeconds(v.GetDouble());
            if (o.TryGetProperty("refreshedAccessTokenLifetimeSeconds", out v)) s.RefreshedAccessTokenLifetime = TimeSpan.FromSeconds(v.GetDouble());
            if (o.TryGetProperty("masterSchemaText", out v)) s.MasterSchemaText = v.GetString()!;
            if (o.TryGetProperty("includeMasterAudience", out v)) s.IncludeMasterAudience = v.GetBoolean();
            return Results.Ok();
        });
        app.MapPost("/_standin/reset", () => { s.Reset(); return Results.Ok(); });
    }

    private static IResult Err(int status, string description, string message) =>
        Results.Json(new { description, message }, statusCode: status);

    private static IResult TokenAnswer(StandInState s, string access, string? refresh)
    {
        var o = new JsonObject { ["access_token"] = access, ["token_type"] = "Bearer" };
        if (refresh != null) o["refresh_token"] = refresh;
        o["meta"] = new JsonObject { ["emailVerified"] = s.EmailVerified, ["licensed"] = s.Licensed };
        return Results.Json(o);
    }

    private static object AuditBody(AuditState a) => new
    {
        id = a.Id, type = a.Type, startTime = a.StartTime, status = a.State, recordCount = a.RecordCount,
        auditRecordCount = a.AuditRecordCount, uploadedRecordCount = a.UploadedRecordCount, uploadedPageCount = a.UploadedPageCount
    };

    // Bearer check: RS256 signature against the stand-in key, exp in the future, typ "access"; else 401.
    private static IResult Authed(HttpContext ctx, Func<JsonObject, IResult> then)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return Err(401, "Unauthorized", "No bearer token was sent");
        var claims = Tokens.Validate(h[7..].Trim(), out var error);
        if (claims == null) return Err(401, "Unauthorized", error);
        if ((string?)claims["typ"] != "access") return Err(401, "Unauthorized", "Only an access token is accepted as a bearer token");
        return then(claims);
    }

    private static IResult DeviceAuthed(HttpContext ctx, StandInState s, Func<DeviceState, IResult> then) => Authed(ctx, claims =>
    {
        if ((string?)claims["device"] is not { } id) return Err(403, "Forbidden", "The token is not a device token (sign in with a device code)");
        DeviceState? d;
        lock (s.Gate) d = s.Devices.FirstOrDefault(x => x.Id == id);
        return d == null ? Err(404, "Not found", $"No device {id}") : then(d);
    });

    private static async Task<(JsonElement? Json, string Text, bool Gzipped)> ReadJson(HttpRequest req)
    {
        var gz = req.Headers.ContentEncoding.ToString().Contains("gzip", StringComparison.OrdinalIgnoreCase);
        string text;
        try
        {
            using var reader = new StreamReader(gz ? new GZipStream(req.Body, CompressionMode.Decompress) : req.Body, Encoding.UTF8);
            text = await reader.ReadToEndAsync();
        }
        catch (InvalidDataException) { return (null, "", gz); }
        try
        {
            using var doc = JsonDocument.Parse(text);
            return (doc.RootElement.Clone(), text, gz);
        }
        catch (JsonException) { return (null, text, gz); }
    }

    private static string? Header(HttpRequest req, string name) =>
        req.Headers.TryGetValue(name, out var v) ? v.ToString() : null;
}

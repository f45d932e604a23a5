// Stand-in for the Elvolia web service, which can't be had here. It is not Elvolia: it keeps, in
// memory, the pairing codes it issued, the device tokens it handed out, a queue of connector jobs
// and of Export Reports relay requests, their results and the backups, and answers the connector
// API (/api/connector/…, /export-reports/connector-api/relay…) in the wire format the connector's
// DTOs fix. Under /stub/ it offers what Elvolia's website would: issue a code, queue work, read results.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GarleRia.Stubs;

/// <summary>The Elvolia stand-in's server.</summary>
public sealed class ElvoliaStub : StubHttp
{
    /// <summary>The words the connector looks for to know its token is gone.</summary>
    public const string InvalidToken = "Invalid or unrecognized device token";

    private readonly object _lock = new();
    private readonly HashSet<string> _codes = new();
    private readonly HashSet<string> _tokens = new();
    private readonly List<JsonObject> _jobs = new();
    private readonly List<JsonObject> _relay = new();
    private readonly Dictionary<string, byte[]> _backups = new();
    private JsonObject? _lastHeartbeat;
    private int _nextId;

    /// <summary>The Tally address handed to the connector on pairing and heartbeat, when set.</summary>
    public string? TallyHost { get; set; }
    public int? TallyPort { get; set; }

    /// <summary>Issues a new single-use pairing code.</summary>
    public string IssueCode()
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var code = new string(Enumerable.Range(0, 8).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray());
        lock (_lock) _codes.Add(code);
        return code;
    }

    protected override async Task HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
        var method = ctx.Request.HttpMethod;
        var query = ctx.Request.QueryString;
        var raw = await ReadBytesAsync(ctx);
        JsonObject Body() { try { return JsonNode.Parse(raw) as JsonObject ?? new JsonObject(); } catch { return new JsonObject(); } }
        var auth = ctx.Request.Headers["Authorization"] ?? "";
        var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..].Trim() : "";
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        bool known;
        lock (_lock) known = _tokens.Contains(token);

        // --- the connector API ---
        if (method == "POST" && path == "/api/connector/pair")
        {
            var pairing = Body();
            var code = (pairing["pairing_code"]?.GetValue<string>() ?? "").Trim().ToUpperInvariant();
            bool ok;
            var newToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            lock (_lock)
            {
                ok = _codes.Remove(code);
                if (ok) _tokens.Add(newToken);
            }
            if (!ok) { await JsonAsync(ctx, 400, new JsonObject { ["ok"] = false, ["error"] = "That pairing code is invalid or has already been used." }); return; }
            Console.WriteLine($"[elvolia] paired device '{pairing["device_name"]}'");
            await JsonAsync(ctx, 200, WithTally(new JsonObject { ["ok"] = true, ["device_token"] = newToken, ["user_name"] = "Demo User" }));
            return;
        }
        if (path.StartsWith("/api/connector/", StringComparison.Ordinal))
        {
            if (!known) { await JsonAsync(ctx, 401, new JsonObject { ["ok"] = false, ["error"] = InvalidToken }); return; }
            if (method == "POST" && path == "/api/connector/heartbeat")
            {
                var hb = Body();
                hb["at"] = DateTime.UtcNow.ToString("o");
                lock (_lock) _lastHeartbeat = hb;
                await JsonAsync(ctx, 200, WithTally(new JsonObject { ["ok"] = true }));
                return;
            }
            if (method == "GET" && path == "/api/connector/jobs")
            {
                JsonArray handed;
                lock (_lock) handed = HandOut(_jobs, "id", "job_type", "target_company", "request_xml");
                await JsonAsync(ctx, 200, new JsonObject { ["ok"] = true, ["jobs"] = handed });
                return;
            }
            if (method == "POST" && parts.Length == 5 && parts[2] == "jobs" && parts[4] == "result")
            {
                var result = Body();
                bool found;
                lock (_lock)
                {
                    var job = _jobs.FirstOrDefault(j => j["id"]!.GetValue<string>() == parts[3]);
                    found = job is not null;
                    if (job is not null)
                    {
                        job["state"] = "answered";
                        job["status"] = result["status"]?.DeepClone();
                        job["result"] = result["result"]?.DeepClone();
                        job["error"] = result["error"]?.DeepClone();
                    }
                }
                await JsonAsync(ctx, found ? 200 : 404, found ? new JsonObject { ["ok"] = true } : new JsonObject { ["ok"] = false, ["error"] = "No such job." });
                return;
            }
        }

        // --- the Export Reports relay ---
        if (path.StartsWith("/export-reports/connector-api/relay", StringComparison.Ordinal))
        {
            if (!known) { await JsonAsync(ctx, 401, new JsonObject { ["ok"] = false, ["error"] = InvalidToken }); return; }
            if (method == "GET" && parts.Length == 3)
            {
                JsonArray handed;
                bool busy;
                lock (_lock)
                {
                    handed = HandOut(_relay, "id", "kind", "company", "payload");
                    busy = _jobs.Any(j => j["state"]!.GetValue<string>() == "claimed");
                }
                await JsonAsync(ctx, 200, new JsonObject { ["ok"] = true, ["hot"] = handed.Count > 0, ["jobs_busy"] = busy, ["requests"] = handed });
                return;
            }
            JsonObject? req;
            lock (_lock) req = parts.Length == 5 ? _relay.FirstOrDefault(r => r["id"]!.GetValue<string>() == parts[3]) : null;
            if (req is null) { await JsonAsync(ctx, 404, new JsonObject { ["ok"] = false, ["error"] = "No such request." }); return; }
            var company = req["company"]?.GetValue<string>() ?? "";
            switch (method, parts[4])
            {
                case ("POST", "progress"):
                    lock (_lock) req["progress"]!.AsArray().Add(Body());
                    await JsonAsync(ctx, 200, new JsonObject { ["ok"] = true });
                    return;
                case ("POST", "result"):
                    var body = Body();
                    lock (_lock) { req["state"] = "answered"; req["result"] = body; }
                    await JsonAsync(ctx, 200, new JsonObject { ["ok"] = true });
                    return;
                case ("POST", "backup"):
                    var fy = req["payload"]?["fy_start"]?.ToString() ?? "";
                    lock (_lock) _backups[BackupKey(query["kind"], company, fy)] = raw;
                    await JsonAsync(ctx, 200, new JsonObject { ["ok"] = true });
                    return;
                case ("GET", "backup"):
                    byte[]? saved;
                    lock (_lock) _backups.TryGetValue(BackupKey(query["kind"], company, query["fy"] ?? ""), out saved);
                    if (saved is null) await JsonAsync(ctx, 404, new JsonObject { ["ok"] = false, ["error"] = "No backup." });
                    else await WriteAsync(ctx, 200, "application/octet-stream", saved);
                    return;
            }
        }

        // --- the operator side, standing in for Elvolia's website ---
        if (method == "POST" && path == "/stub/pairing-code")
        {
            await JsonAsync(ctx, 200, new JsonObject { ["code"] = IssueCode() });
            return;
        }
        if (method == "POST" && path == "/stub/revoke")
        {
            int n;
            lock (_lock) { n = _tokens.Count; _tokens.Clear(); }
            await JsonAsync(ctx, 200, new JsonObject { ["revoked"] = n });
            return;
        }
        if (method == "GET" && path == "/stub/heartbeat")
        {
            JsonNode? hb;
            lock (_lock) hb = _lastHeartbeat?.DeepClone();
            await JsonAsync(ctx, 200, new JsonObject { ["last_heartbeat"] = hb });
            return;
        }
        if (parts.Length >= 2 && parts[0] == "stub" && parts[1] is "jobs" or "relay")
        {
            var list = parts[1] == "jobs" ? _jobs : _relay;
            if (method == "POST" && parts.Length == 2)
            {
                var item = Body();
                lock (_lock)
                {
                    item["id"] = (parts[1] == "jobs" ? "job-" : "req-") + ++_nextId;
                    item["state"] = "queued";
                    if (parts[1] == "relay") item["progress"] = new JsonArray();
                    list.Add(item);
                }
                await JsonAsync(ctx, 200, new JsonObject { ["id"] = item["id"]!.DeepClone() });
                return;
            }
            if (method == "GET" && parts.Length == 3)
            {
                JsonNode? item;
                lock (_lock) item = list.FirstOrDefault(j => j["id"]!.GetValue<string>() == parts[2])?.DeepClone();
                await JsonAsync(ctx, item is null ? 404 : 200, item ?? new JsonObject { ["error"] = "No such id." });
                return;
            }
        }
        await JsonAsync(ctx, 404, new JsonObject { ["ok"] = false, ["error"] = "Not found." });
    }

    /// <summary>Marks every queued item claimed and gives copies of the named fields; the caller holds the lock.</summary>
    private static JsonArray HandOut(List<JsonObject> list, params string[] fields)
    {
        var handed = new JsonArray();
        foreach (var item in list.Where(i => i["state"]!.GetValue<string>() == "queued"))
        {
            item["state"] = "claimed";
            var copy = new JsonObject();
            foreach (var f in fields) copy[f] = item[f]?.DeepClone();
            handed.Add(copy);
        }
        return handed;
    }

    private JsonObject WithTally(JsonObject answer)
    {
        if (TallyHost is not null) answer["host"] = TallyHost;
        if (TallyPort is not null) answer["port"] = TallyPort;
        return answer;
    }

    private static string BackupKey(string? kind, string company, string fy) =>
        kind == "ids" ? "ids|" + company : "year|" + company + "|" + fy;

    private static Task JsonAsync(HttpListenerContext ctx, int status, JsonNode body) =>
        WriteAsync(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body.ToJsonString()));
}

/*
 * Serves a status page and a JSON API on the loopback address. Start binds the default port or
 * falls back to a free one, then runs ServeAsync in the background, which accepts requests and
 * hands each to HandleAsync on its own task. HandleAsync routes by method and exact path. Requests
 * may run at the same time, and each one reads the credentials and status objects anew. Stop
 * closes the listener, which ends the accept loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace GarleRia;

/// <summary>
/// The local status page and its small JSON API, served on 127.0.0.1 only. It runs for the whole
/// life of the process — while unpaired, while pairing and while syncing — and reads the same live
/// objects the loops write.
/// </summary>
public sealed class WebUi
{
    /// <summary>The port the page is served on when it is free; otherwise a free one is taken.</summary>
    public const int DefaultPort = 47821;

    private readonly ConnectorCredentials _credentials;
    private readonly ConnectorStatus _status;
    private readonly string _version;
    private readonly Action _shutdown;
    private HttpListener? _listener;

    public WebUi(ConnectorCredentials credentials, ConnectorStatus status, string version, Action shutdown)
    {
        _credentials = credentials;
        _status = status;
        _version = version;
        _shutdown = shutdown;
    }

    /// <summary>Starts serving and returns the port actually used.</summary>
    public int Start()
    {
        int port = DefaultPort;
        _listener = TryListen(port);
        if (_listener is null)
        {
            // The usual port is taken (another copy, or another program): any free port will do.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 asks the system for a free port. The probe is stopped at once so that
            // HttpListener can bind that number, and Start throws if this second attempt also
            // gives null.
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener = TryListen(port) ?? throw new InvalidOperationException($"Couldn't serve the status page on port {port}.");
        }
        // The accept loop runs on the thread pool, so Start returns the port as soon as the
        // listener is bound.
        _ = Task.Run(ServeAsync);
        return port;
    }

    public void Stop()
    {
        // Closing makes the pending GetContextAsync fail, which ends ServeAsync. Before Start,
        // _listener is null and nothing happens, and an error from a second call is swallowed.
        try { _listener?.Close(); } catch { /* already closed */ }
    }

    private static HttpListener? TryListen(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try
        {
            listener.Start();
            return listener;
        }
        catch (HttpListenerException)
        {
            // A port in use or a refused prefix surfaces as an HttpListenerException from Start.
            // The listener is closed, and null tells Start to try another port.
            listener.Close();
            return null;
        }
    }

    private async Task ServeAsync()
    {
        // The property pattern both checks IsListening on each pass and captures the listener in a
        // local.
        while (_listener is { IsListening: true } listener)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }   // the listener was stopped
            // Each request runs on its own task, so a slow pairing call does not hold up status
            // polls.
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            // Routing uses only the path: the query string is ignored, and a trailing slash gives
            // 404.
            var path = ctx.Request.Url?.AbsolutePath ?? "/";
            var method = ctx.Request.HttpMethod;
            if (method == "GET" && path == "/")
                await WriteAsync(ctx, "text/html; charset=utf-8", Page);
            else if (method == "GET" && path == "/api/status")
                await WriteJsonAsync(ctx, GetStatus());
            else if (method == "POST" && path == "/api/pair")
            {
                // A missing or malformed body gives null, so the URL passed on is null and the
                // code is empty.
                var req = await ReadJsonAsync<PairApiRequest>(ctx);
                var (ok, error, userName) = await Pairing.TryPairAsync(_credentials, req?.Url, req?.Code ?? "");
                await WriteJsonAsync(ctx, new PairApiResult(ok, error ?? "", userName));
            }
            else if (method == "POST" && path == "/api/autostart")
            {
                var req = await ReadJsonAsync<AutoStartApiRequest>(ctx);
                string error = "";
                // A missing body or value turns auto-start off. The reply reports IsEnabled as
                // read afterwards, so the page shows the real state even when setting it failed.
                try { AutoStart.SetEnabled(req?.Enabled ?? false); }
                catch (Exception ex) { error = ex.Message; }
                await WriteJsonAsync(ctx, new AutoStartApiResult(error.Length == 0, error, AutoStart.IsEnabled()));
            }
            else if (method == "POST" && path == "/api/shortcut")
            {
                string error = "";
                try { DesktopShortcut.Create(); }
                catch (Exception ex) { error = ex.Message; }
                // JsonSerializer keeps property names as written, and the page's script reads Ok
                // and Error in that casing.
                await WriteJsonAsync(ctx, new { Ok = error.Length == 0, Error = error });
            }
            else if (method == "POST" && path == "/api/stop")
            {
                // The reply is written and closed before _shutdown runs, so the page gets its
                // answer.
                await WriteJsonAsync(ctx, new { Ok = true, Error = "" });
                Logger.Info("Stop requested from the status page.");
                _shutdown();
            }
            else
            {
                // The status code must be set before WriteAsync writes the body.
                ctx.Response.StatusCode = 404;
                await WriteAsync(ctx, "text/plain; charset=utf-8", "Not found");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Status page request failed: {ex.Message}");
            // Abort resets the connection rather than sending a partial answer, and its own
            // failure is ignored.
            try { ctx.Response.Abort(); } catch { }
        }
    }

    /// <summary>The live state as the status page shows it.</summary>
    public StatusApiResult GetStatus() => new(
        _credentials.IsPaired,
        _credentials.DeviceName,
        _credentials.ApiBaseUrl,
        _status.ConnectedToElvolia,
        _status.TallyDetected,
        _status.CompanyName ?? "",
        _status.LastHeartbeatAt?.ToString("h:mm tt") ?? "",
        _status.JobsProcessed,
        _status.JobsFailed,
        _version,
        AutoStart.IsEnabled(),
        DesktopShortcut.Exists());

    private static async Task<T?> ReadJsonAsync<T>(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var body = await reader.ReadToEndAsync();
        // Only JsonException is caught: an empty or malformed body gives default, while read
        // errors reach the catch in HandleAsync.
        try { return JsonSerializer.Deserialize<T>(body); }
        catch (JsonException) { return default; }
    }

    private static Task WriteJsonAsync(HttpListenerContext ctx, object value) =>
        WriteAsync(ctx, "application/json; charset=utf-8", JsonSerializer.Serialize(value));

    private static async Task WriteAsync(HttpListenerContext ctx, string contentType, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.ContentType = contentType;
        // no-store keeps the browser from reusing an old status answer between polls.
        ctx.Response.Headers["Cache-Control"] = "no-store";
        // The length is set before writing, so the body is sent with a Content-Length header, and
        // Close then completes the response.
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>
    /// The script polls every three seconds and fills each element whose id equals a property name
    /// of the status JSON, showing true and false as Yes and No and an empty string as a dash. The
    /// pairing box is hidden once paired, and the address field is filled from the status only
    /// once, so polling does not overwrite what the user types. A failed poll shows that the
    /// connector is not running.
    /// </summary>
    private const string Page = """
<!doctype html>
<html><head><meta charset="utf-8"><title>GarleRia</title>
<style>
body{font-family:sans-serif;max-width:40em;margin:2em auto;color:#222}
table{border-collapse:collapse}td{padding:.2em .8em .2em 0}
.msg{margin-left:.5em}.err{color:#b00}.ok{color:#070}
fieldset{margin:1em 0}input[type=text]{width:22em}
</style></head><body>
<h1>GarleRia</h1>
<table>
<tr><td>Paired</td><td id="Paired"></td></tr>
<tr><td>Device name</td><td id="DeviceName"></td></tr>
<tr><td>Elvolia address</td><td id="ApiBaseUrl"></td></tr>
<tr><td>Connected to Elvolia</td><td id="ConnectedToElvolia"></td></tr>
<tr><td>Tally detected</td><td id="TallyDetected"></td></tr>
<tr><td>Company</td><td id="CompanyName"></td></tr>
<tr><td>Last sync</td><td id="LastSync"></td></tr>
<tr><td>Jobs done</td><td id="JobsProcessed"></td></tr>
<tr><td>Jobs failed</td><td id="JobsFailed"></td></tr>
<tr><td>Version</td><td id="Version"></td></tr>
<tr><td>Auto-start on</td><td id="AutoStartEnabled"></td></tr>
<tr><td>Desktop shortcut</td><td id="ShortcutExists"></td></tr>
</table>
<fieldset id="pairing" hidden><legend>Pair with Elvolia</legend>
<p><label>Elvolia address <input type="text" id="url"></label></p>
<p><label>Pairing code <input type="text" id="code"></label></p>
<button id="pair">Pair</button><span class="msg" id="pairMsg"></span>
</fieldset>
<p><label><input type="checkbox" id="autostart"> Auto-start on logon</label><span class="msg" id="autoMsg"></span></p>
<p><button id="shortcut">Create a desktop shortcut</button><span class="msg" id="shortcutMsg"></span></p>
<p><button id="stop">Stop the connector</button><span class="msg" id="stopMsg"></span></p>
<script>
const yn = v => v === true ? 'Yes' : v === false ? 'No' : (v === '' ? '—' : v);
function show(id, r) {
  const el = document.getElementById(id);
  el.className = 'msg ' + (r.Ok ? 'ok' : 'err');
  el.textContent = r.Ok ? 'Done' + (r.UserName ? ' — paired as ' + r.UserName : '') : r.Error;
}
async function post(path, body) {
  const res = await fetch(path, {method: 'POST', headers: {'Content-Type': 'application/json'}, body: JSON.stringify(body || {})});
  return res.json();
}
let urlFilled = false;
async function refresh() {
  try {
    const s = await (await fetch('/api/status')).json();
    for (const k in s) { const el = document.getElementById(k); if (el) el.textContent = yn(s[k]); }
    document.getElementById('pairing').hidden = s.Paired;
    if (!urlFilled) { document.getElementById('url').value = s.ApiBaseUrl; urlFilled = true; }
    document.getElementById('autostart').checked = s.AutoStartEnabled;
  } catch (e) { document.getElementById('Paired').textContent = 'The connector is not running.'; }
}
document.getElementById('pair').onclick = async () => {
  show('pairMsg', await post('/api/pair', {url: document.getElementById('url').value, code: document.getElementById('code').value}));
  refresh();
};
document.getElementById('autostart').onchange = async e => { show('autoMsg', await post('/api/autostart', {enabled: e.target.checked})); refresh(); };
document.getElementById('shortcut').onclick = async () => { show('shortcutMsg', await post('/api/shortcut')); refresh(); };
document.getElementById('stop').onclick = async () => { show('stopMsg', await post('/api/stop')); };
refresh();
setInterval(refresh, 3000);
</script>
</body></html>
""";
}

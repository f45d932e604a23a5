using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GarleRia.Export;
namespace GarleRia;

/// <summary>Finishes pairing: exchanges the single-use pairing code for the connector's
/// long-lived device token, and saves everything.</summary>
public static class Pairing
{
	public static async Task<(bool Ok, string? Error, string? UserName)> TryPairAsync(
		ConnectorCredentials credentials, string? url, string code)
	{
		// The Elvolia URL is whatever's loaded in the browser right now.
		if (!string.IsNullOrWhiteSpace(url))
			credentials.ApiBaseUrl = url.Trim();
		if (string.IsNullOrWhiteSpace(credentials.ApiBaseUrl))
			return (false, "Enter the Elvolia URL (the address bar while you're on the Tally Connecting page).", null);
		if (string.IsNullOrWhiteSpace(code))
			return (false, "Enter a pairing code.", null);

		var api = new ElvoliaConnection(credentials.ApiBaseUrl, null);
		Logger.Info($"Pairing with Elvolia at {credentials.ApiBaseUrl}…");
		try
		{
			// The code is trimmed and upper-cased, so the user can type it in any case.
			var result = await api.PairAsync(code.Trim().ToUpperInvariant(), Environment.MachineName, Program.ConnectorVersion);
			if (!result.Ok || string.IsNullOrEmpty(result.DeviceToken))
			{
				var err = result.Error ?? "unknown error";
				Logger.Error($"Pairing failed: {err}");
				return (false, err, null);
			}

			credentials.DeviceToken = result.DeviceToken;
			credentials.DeviceName = Environment.MachineName;
			if (!string.IsNullOrEmpty(result.Host))
				credentials.TallyHost = result.Host!;
			if (result.Port.HasValue)
				credentials.TallyPort = result.Port.Value;
			// The token is saved before success is reported, so the pairing survives a restart.
			CredentialStore.Save(credentials);
			Logger.Success($"Paired successfully as '{result.UserName}'. This connector will remember this pairing next time it starts.");
			return (true, null, result.UserName);
		}
		catch (ElvoliaApiException ex)
		{
			Logger.Error("Couldn't reach Elvolia to pair", ex);
			return (false, ex.Message, null);
		}
	}
}
// ---------------------------------------------------------------------
// Program entry point
// ---------------------------------------------------------------------

public static class Program
{
	public const string ConnectorVersion = "3.2.3";
	private const string DefaultApiBaseUrl = "https://app.elvolia.example";

	public static async Task<int> Main(string[] args)
	{
		Logger.Init(CredentialStore.GetLogPath());
		PrintBanner();

		var credentials = CredentialStore.Load(DefaultApiBaseUrl);

		// Env var override (developer convenience).
		var envApiBase = Environment.GetEnvironmentVariable("ELVOLIA_API_BASE_URL");
		// The override goes into the in-memory credentials, so any later Save writes it into
		// connector.json.
		if (!string.IsNullOrEmpty(envApiBase))
			credentials.ApiBaseUrl = envApiBase;

		// "Start automatically when I log in" is on by default — do it once, the first time
		// this runs, so it just works without the user having to find a button. They can
		// still turn it off from the status page.
		if (!credentials.AutoStartConfigured)
		{
			try { AutoStart.SetEnabled(true); Logger.Info("Enabled \"start automatically when I log in\" by default — turn it off on the status page if you don't want this."); }
			catch (Exception ex) { Logger.Warn($"Couldn't enable auto-start by default: {ex.Message}"); }
			// The flag is set even when enabling failed, so the default is attempted only on the
			// first run.
			credentials.AutoStartConfigured = true;
			CredentialStore.Save(credentials);
		}
		else if (AutoStart.RefreshPathIfEnabled())
		{
			// The auto-start entry was already on (from an even earlier version) — quietly
			// repoint it at THIS copy of the connector instead of leaving it pointed at (and
			// launching) a superseded one, which would fight over the same local port.
			Logger.Info("Updated \"start automatically when I log in\" to launch this copy of the connector.");
		}

		using var shutdownCts = new CancellationTokenSource();
		var status = new ConnectorStatus();

		// Status page + local web API — always running, so the user can pair (or just see
		// what's going on) without ever needing a visible console.
		var webUi = new WebUi(credentials, status, ConnectorVersion, () => shutdownCts.Cancel());
		// Start returns the port actually used, and the printed and opened URL is built from it.
		var port = webUi.Start();
		var statusUrl = $"http://127.0.0.1:{port}/";
		Logger.Info($"GarleRia is running at {statusUrl}");
		TryOpenBrowser(statusUrl);

		// `--url <ElvoliaBaseUrl> --pair <CODE>` still works from a command prompt, e.g.:
		//   GarleRia.exe --url https://your-elvolia-domain.example --pair R9SX9SCG
		// — the same thing the status page does.
		string? cliUrl = null, cliCode = null;
		// The loop stops one short of the end, so args[i + 1] always exists. A flag given as the
		// last argument is ignored, and a repeated flag takes its last value.
		for (int i = 0; i < args.Length - 1; i++)
		{
			if (args[i] == "--url")  cliUrl  = args[i + 1];
			if (args[i] == "--pair") cliCode = args[i + 1];
		}
		// A --pair code is only used when nothing is saved yet. An already-paired connector
		// ignores it.
		if (!credentials.IsPaired && cliCode != null)
		{
			var (ok, error, _) = await Pairing.TryPairAsync(credentials, cliUrl, cliCode);
			if (!ok)
			{
				Logger.Error($"Pairing failed: {error}");
				// Pairing from the command line that fails ends the process with exit code 1
				// instead of falling back to the status page.
				return 1;
			}
		}

		if (!credentials.IsPaired)
		{
			Logger.Info("Open the page above (or check your browser — it should have opened automatically) and enter your pairing code to continue.");
			await WaitForPairingAsync(credentials, shutdownCts.Token);
			if (shutdownCts.IsCancellationRequested)
			{
				webUi.Stop();
				return 0;
			}
		}

		var api = new ElvoliaConnection(credentials);
		var exportRelay = new ExportRelay(credentials);
		_ = Task.Run(() => exportRelay.RunAsync(shutdownCts.Token));
		while (true)
		{
			var tally = new TallyConnection();
			var jobManager = new JobManager(api, tally, credentials, status);

			// A fresh linked source is created each round. Cancelling one round (Ctrl+C or a
			// finished run) does not cancel shutdownCts, which the re-pairing wait still relies
			// on.
			using var cts = CancellationTokenSource.CreateLinkedTokenSource(shutdownCts.Token);
			ConsoleCancelEventHandler cancelHandler = (_, e) =>
			{
				e.Cancel = true;
				Logger.Info("Shutting down…");
				cts.Cancel();
			};
			try { Console.CancelKeyPress += cancelHandler; } catch { /* no console attached (e.g. running as a service/background) */ }

			var statusPrinterTask = RunStatusPrinterAsync(status, cts.Token);
			var runTask = jobManager.RunAsync(cts.Token);
			// Whichever task ends first decides the outcome. A fault in JobManager (for example
			// RePairingRequiredException) surfaces through firstDone below.
			var firstDone = await Task.WhenAny(runTask, statusPrinterTask);
			// The other task is stopped as well, so the WhenAll below cannot wait forever on the
			// status printer.
			if (!cts.IsCancellationRequested) cts.Cancel();
			// Faults and cancellations from both tasks are swallowed here. Only firstDone's
			// exception is rethrown, so that the catch blocks below pick the branch.
			try { await Task.WhenAll(runTask, statusPrinterTask); } catch { /* cancellation */ }

			try
			{
				// A task that finished without faulting (normally through cancellation) falls
				// through to a clean exit with code 0.
				if (firstDone.IsFaulted) firstDone.GetAwaiter().GetResult();

				webUi.Stop();
				return 0;
			}
			catch (OperationCanceledException)
			{
				webUi.Stop();
				return 0;
			}
			catch (RePairingRequiredException)
			{
				// Elvolia no longer knows this connector (unpaired in Elvolia, or the user
				// re-paired another machine from the Tally Connecting page). The saved token
				// is worthless — drop it and go back to asking for a pairing code.
				Logger.Error("Elvolia no longer recognizes this connector's saved pairing — it was likely unpaired or re-paired from the Tally Connecting page. Clearing the old pairing; enter a fresh code on the status page to continue.");
				// The cleared token is saved, so a restart also asks for a new code instead of
				// retrying the rejected one.
				credentials.DeviceToken = null;
				CredentialStore.Save(credentials);
				status.ConnectedToElvolia = false;

				await WaitForPairingAsync(credentials, shutdownCts.Token);
				if (shutdownCts.IsCancellationRequested)
				{
					webUi.Stop();
					return 0;
				}
				// After re-pairing, the loop builds a new TallyConnection and JobManager around
				// this connection.
				api = new ElvoliaConnection(credentials);
			}
			finally
			{
				try { Console.CancelKeyPress -= cancelHandler; } catch { }
			}
		}
	}

	/// <summary>Waits until the user pairs via the status page (or shutdown is requested).</summary>
	private static async Task WaitForPairingAsync(ConnectorCredentials credentials, CancellationToken ct)
	{
		// This polls every 500 ms. Pairing from the status page mutates this same credentials
		// object, which is the only way this loop sees it.
		while (!credentials.IsPaired && !ct.IsCancellationRequested)
			await Task.Delay(500, ct).ContinueWith(_ => { });
		if (credentials.IsPaired) Logger.Success("Paired! Starting sync…");
	}

	/// <summary>Best-effort attempt to open the status page in the user's default browser.</summary>
	private static void TryOpenBrowser(string url)
	{
		try
		{
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
		}
		catch (Exception ex)
		{
			Logger.Warn($"Couldn't open your browser automatically ({ex.Message}) — open {url} manually.");
		}
	}

	private static void PrintBanner()
	{
		Console.WriteLine("========================================");
		Console.WriteLine(" GarleRia");
		Console.WriteLine($" v{ConnectorVersion}");
		Console.WriteLine("========================================");
	}

	/// <summary>Every 20s while syncing, prints the small emoji status block.</summary>
	private static async Task RunStatusPrinterAsync(ConnectorStatus status, CancellationToken ct)
	{
		while (!ct.IsCancellationRequested)
		{
			// The first print comes 20 seconds after syncing starts, not immediately.
			try { await Task.Delay(TimeSpan.FromSeconds(20), ct); }
			catch (OperationCanceledException) { break; }
			PrintStatusBlock(status);
		}
	}

	private static void PrintStatusBlock(ConnectorStatus status)
	{
		Console.WriteLine();
		Console.WriteLine("GarleRia");
		Console.WriteLine((status.ConnectedToElvolia ? "🟢" : "⚪") + " Connected to Elvolia");
		Console.WriteLine((status.TallyDetected ? "🟢" : "⚪") + " TallyPrime detected");
		Console.WriteLine((status.TallyDetected && status.CompanyName != null ? "🟢" : "⚪") + " Company: " + (status.CompanyName ?? "—"));
		// "Last sync" shows the time of the last heartbeat.
		Console.WriteLine("Last sync: " + (status.LastHeartbeatAt?.ToString("h:mm tt") ?? "—") + $"   (jobs done: {status.JobsProcessed}, failed: {status.JobsFailed})");
		Console.WriteLine();
	}

}

// =====================================================================
// Elvolia API models — match the connector wire format exactly.
// =====================================================================

public sealed class ElvoliaApiException : Exception
{
	public ElvoliaApiException(string message) : base(message) { }
	public ElvoliaApiException(string message, Exception inner) : base(message, inner) { }
}

public sealed class PairRequestDto
{
	[JsonPropertyName("pairing_code")] public string PairingCode { get; set; } = "";
	[JsonPropertyName("device_name")] public string DeviceName { get; set; } = "";
	[JsonPropertyName("connector_version")] public string ConnectorVersion { get; set; } = "";
}

public sealed class PairResponseDto
{
	[JsonPropertyName("ok")] public bool Ok { get; set; }
	[JsonPropertyName("error")] public string? Error { get; set; }
	[JsonPropertyName("device_token")] public string? DeviceToken { get; set; }
	[JsonPropertyName("user_name")] public string? UserName { get; set; }
	[JsonPropertyName("host")] public string? Host { get; set; }
	[JsonPropertyName("port")] public int? Port { get; set; }
}

public sealed class HeartbeatRequestDto
{
	[JsonPropertyName("tally_reachable")] public bool TallyReachable { get; set; }
	[JsonPropertyName("tally_company")] public string? TallyCompany { get; set; }
	[JsonPropertyName("tally_companies")] public List<string> TallyCompanies { get; set; } = new();
	[JsonPropertyName("connector_version")] public string ConnectorVersion { get; set; } = "";
}

public sealed class HeartbeatResponseDto
{
	[JsonPropertyName("ok")] public bool Ok { get; set; }
	[JsonPropertyName("error")] public string? Error { get; set; }
	[JsonPropertyName("host")] public string? Host { get; set; }
	[JsonPropertyName("port")] public int? Port { get; set; }
}

public sealed class TallyJobDto
{
	[JsonPropertyName("id")] public string Id { get; set; } = "";
	[JsonPropertyName("job_type")] public string JobType { get; set; } = "";
	[JsonPropertyName("target_company")] public string? TargetCompany { get; set; }
	[JsonPropertyName("request_xml")] public string? RequestXml { get; set; }
}

public sealed class GetJobsResponseDto
{
	[JsonPropertyName("ok")] public bool Ok { get; set; }
	[JsonPropertyName("error")] public string? Error { get; set; }
	[JsonPropertyName("jobs")] public List<TallyJobDto> Jobs { get; set; } = new();
}

public sealed class OkResponseDto
{
	[JsonPropertyName("ok")] public bool Ok { get; set; }
	[JsonPropertyName("error")] public string? Error { get; set; }
}

public sealed class JobResultRequestDto
{
	[JsonPropertyName("status")] public string Status { get; set; } = "";
	[JsonPropertyName("result")] public Dictionary<string, object>? Result { get; set; }
	[JsonPropertyName("error")] public string? Error { get; set; }
}

// =====================================================================
// ElvoliaConnection
// =====================================================================

public sealed class ElvoliaConnection
{
	private readonly HttpClient _http;
	private readonly string _initialApiBaseUrl;
	/// <summary>
	/// Null fields, such as Result and Error on a job result, are left out of the request JSON
	/// instead of being sent as null.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

	/// <summary>The live cloud URL — if credentials were supplied, whatever's currently
	/// saved there wins over the URL this connection was originally built with, so a
	/// re-pair (e.g. via the status page / `--url`) is reflected the very next call (and
	/// when <see cref="JobManager"/> reads the same credentials object).</summary>
	private string _apiBaseUrl =>
		(_creds is not null && !string.IsNullOrWhiteSpace(_creds.ApiBaseUrl) ? _creds.ApiBaseUrl : _initialApiBaseUrl).TrimEnd('/');
	private readonly ConnectorCredentials? _creds;

	public ElvoliaConnection(string apiBaseUrl, string? deviceToken)
	{
		_initialApiBaseUrl = apiBaseUrl.TrimEnd('/');
		// The 20-second limit applies to every call, pairing included.
		_http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
		if (!string.IsNullOrEmpty(deviceToken))
			SetDeviceToken(deviceToken);
	}

	/// <summary>Credential-sourced connection: re-reads the APP URL *and* device token from
	/// <paramref name="credentials"/> on every HTTP call (so a long-running connection — most
	/// importantly <see cref="JobManager"/>'s — automatically picks up a fresh pairing or a
	/// domain change saved from the status page, without restarting).</summary>
	public ElvoliaConnection(ConnectorCredentials credentials)
		: this(credentials.ApiBaseUrl, credentials.DeviceToken)
	{
		_creds = credentials;
	}

	private void SyncAuth()
	{
		// The header is refreshed before every request, so a token saved by a later pairing is
		// used without building a new connection.
		if (_creds is not null && !string.IsNullOrEmpty(_creds.DeviceToken))
			SetDeviceToken(_creds.DeviceToken!);
	}

	public void SetDeviceToken(string deviceToken)
	{
		_http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
	}

	public async Task<PairResponseDto> PairAsync(string pairingCode, string deviceName, string connectorVersion, CancellationToken ct = default)
	{
		var body = new PairRequestDto
		{
			PairingCode = pairingCode,
			DeviceName = deviceName,
			ConnectorVersion = connectorVersion,
		};
		return await PostAsync<PairResponseDto>("/api/connector/pair", body, ct);
	}

	public async Task<HeartbeatResponseDto> HeartbeatAsync(bool tallyReachable, List<string> tallyCompanies, string connectorVersion, CancellationToken ct = default)
	{
		var body = new HeartbeatRequestDto
		{
			TallyReachable = tallyReachable,
			TallyCompany = tallyCompanies.Count > 0 ? tallyCompanies[0] : null,
			TallyCompanies = tallyCompanies,
			ConnectorVersion = connectorVersion,
		};
		return await PostAsync<HeartbeatResponseDto>("/api/connector/heartbeat", body, ct);
	}

	public async Task<GetJobsResponseDto> GetJobsAsync(CancellationToken ct = default)
	{
		HttpResponseMessage response;
		try
		{
			SyncAuth();
			response = await _http.GetAsync($"{_apiBaseUrl}/api/connector/jobs", ct);
		}
		catch (Exception ex) when (IsConnectivityFailure(ex, ct))
		{
			throw new ElvoliaApiException(ConnectivityFailureMessage(ex, ct), ex);
		}
		return await ReadResponseAsync<GetJobsResponseDto>(response, ct);
	}

	public async Task<OkResponseDto> SubmitJobResultAsync(string jobId, string status, Dictionary<string, object>? result, string? error, CancellationToken ct = default)
	{
		var body = new JobResultRequestDto { Status = status, Result = result, Error = error };
		return await PostAsync<OkResponseDto>($"/api/connector/jobs/{jobId}/result", body, ct);
	}

	private async Task<T> PostAsync<T>(string path, object body, CancellationToken ct)
	{
		HttpResponseMessage response;
		try
		{
			SyncAuth();
			response = await _http.PostAsJsonAsync($"{_apiBaseUrl}{path}", body, JsonOptions, ct);
		}
		catch (Exception ex) when (IsConnectivityFailure(ex, ct))
		{
			throw new ElvoliaApiException(ConnectivityFailureMessage(ex, ct), ex);
		}
		return await ReadResponseAsync<T>(response, ct);
	}

	/// <summary>A request that simply didn't make it (DNS miss, refused connection, timeout, an
	/// address without http:// or https://) — as opposed to a request that reached Elvolia and got
	/// a bad answer.</summary>
	private static bool IsConnectivityFailure(Exception ex, CancellationToken ct) =>
		(ex is HttpRequestException or InvalidOperationException or NotSupportedException || ((ex is TaskCanceledException or OperationCanceledException) && !ct.IsCancellationRequested));

	/// <summary>
	/// Cancellation-type exceptions get the timeout wording. Every other connectivity failure gets
	/// the unreachable wording.
	/// </summary>
	private string ConnectivityFailureMessage(Exception ex, CancellationToken ct) =>
		ex is TaskCanceledException or OperationCanceledException
			? $"Elvolia at {_apiBaseUrl} didn't respond in time — double-check that address is correct and reachable from THIS PC (not just from your browser — they can be on different networks), then try again."
			: $"Couldn't reach Elvolia at {_apiBaseUrl} — check your internet connection and that the Elvolia URL is correct.";

	private async Task<T> ReadResponseAsync<T>(HttpResponseMessage response, CancellationToken ct)
	{
		using (response)
		{
			string content;
			try
			{
				content = await response.Content.ReadAsStringAsync(ct);
			}
			catch (Exception ex)
			{
				// Failures while reading the body are wrapped, so callers only need to catch
				// ElvoliaApiException.
				throw new ElvoliaApiException("Elvolia sent back a response that couldn't be read.", ex);
			}

			T? result;
			try
			{
				// The status code is not checked. An error body is deserialized the same way as a
				// success body, and the code only appears in the exception messages. Property
				// names match case-insensitively.
				result = JsonSerializer.Deserialize<T>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
			}
			catch (JsonException ex)
			{
				throw new ElvoliaApiException($"Elvolia returned an unexpected response (HTTP {(int)response.StatusCode}).", ex);
			}

			// A body of literal JSON null deserializes to null and ends up here.
			if (result is null)
				throw new ElvoliaApiException($"Elvolia returned an empty response (HTTP {(int)response.StatusCode}).");
			return result;
		}
	}
}

// =====================================================================
// ConnectorCredentials / CredentialStore — saved in connector.json.
// The device token is encrypted when data protection is available,
// otherwise it is stored as plain text.
// =====================================================================

public sealed class ConnectorCredentials
{
	[JsonPropertyName("api_base_url")] public string ApiBaseUrl { get; set; } = "";
	[JsonPropertyName("device_name")] public string DeviceName { get; set; } = Environment.MachineName;
	[JsonPropertyName("tally_host")] public string TallyHost { get; set; } = "127.0.0.1";
	[JsonPropertyName("tally_port")] public int TallyPort { get; set; } = 9000;
	[JsonPropertyName("device_token")] public string? DeviceToken { get; set; }
	[JsonPropertyName("device_token_protected")] public bool DeviceTokenProtected { get; set; }
	[JsonPropertyName("auto_start_configured")] public bool AutoStartConfigured { get; set; }
	/// <summary>
	/// A token made only of whitespace counts as unpaired.
	/// </summary>
	[JsonIgnore] public bool IsPaired => !string.IsNullOrWhiteSpace(DeviceToken);
}

public static class CredentialStore
{
	private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

	public static string GetConnectorDir()
	{
		var overrideDir = Environment.GetEnvironmentVariable("ELVOLIA_CONNECTOR_HOME");
		// A non-empty ELVOLIA_CONNECTOR_HOME moves both connector.json and connector.log.
		if (!string.IsNullOrEmpty(overrideDir))
			return overrideDir;
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elvolia");
	}

	public static string GetCredentialsPath() => Path.Combine(GetConnectorDir(), "connector.json");
	public static string GetLogPath() => Path.Combine(GetConnectorDir(), "connector.log");

	public static ConnectorCredentials Load(string defaultApiBaseUrl)
	{
		var path = GetCredentialsPath();
		if (!File.Exists(path))
		{
			return new ConnectorCredentials { ApiBaseUrl = defaultApiBaseUrl };
		}

		try
		{
			var json = File.ReadAllText(path);
			var loaded = JsonSerializer.Deserialize<ConnectorCredentials>(json, JsonOptions);
			if (loaded is null)
				return new ConnectorCredentials { ApiBaseUrl = defaultApiBaseUrl };

			if (string.IsNullOrWhiteSpace(loaded.ApiBaseUrl))
				loaded.ApiBaseUrl = defaultApiBaseUrl;

			if (!string.IsNullOrEmpty(loaded.DeviceToken) && loaded.DeviceTokenProtected)
			{
				// A token that cannot be decrypted (for example, one saved under another user or
				// on another machine) is dropped, leaving the connector unpaired instead of
				// failing the whole load.
				try { loaded.DeviceToken = UnprotectToken(loaded.DeviceToken!); }
				catch (Exception ex)
				{
					Logger.Warn($"Couldn't decrypt the saved pairing token ({ex.Message}) — a fresh pairing code will be needed.");
					loaded.DeviceToken = null;
				}
			}

			// After loading, the in-memory token is always plain text, so the flag is cleared
			// here. Save works out the flag again from scratch each time, so this object never
			// carries an encrypted token.
			loaded.DeviceTokenProtected = false;
			return loaded;
		}
		catch (Exception ex)
		{
			// Unreadable or malformed JSON starts fresh. The next Save overwrites the file.
			Logger.Warn($"Couldn't read saved credentials ({ex.Message}) — starting fresh.");
			return new ConnectorCredentials { ApiBaseUrl = defaultApiBaseUrl };
		}
	}

	public static void Save(ConnectorCredentials credentials)
	{
		// The directory is created on every save, so a first save or a new override directory
		// works.
		Directory.CreateDirectory(GetConnectorDir());
		var path = GetCredentialsPath();

		// The object is serialized to a separate JSON node so that only the file copy of the token
		// is encrypted. The credentials object keeps the plain token, which ElvoliaConnection
		// reads on every call.
		var node = JsonSerializer.SerializeToNode(credentials, JsonOptions)!.AsObject();
		if (!string.IsNullOrEmpty(credentials.DeviceToken) && DataProtection.IsSupported)
		{
			try
			{
				node["device_token"] = ProtectToken(credentials.DeviceToken!);
				node["device_token_protected"] = true;
			}
			catch (Exception ex)
			{
				Logger.Warn($"Couldn't encrypt the pairing token for storage ({ex.Message}) — saving it as plain text instead.");
				// The node still holds the plain token from serialization, so the flag must say
				// false. Otherwise Load would try to decrypt plain text, fail, and drop the
				// pairing.
				node["device_token_protected"] = false;
			}
		}
		else
		{
			node["device_token_protected"] = false;
		}

		File.WriteAllText(path, node.ToJsonString(JsonOptions));
	}

	private static string ProtectToken(string plaintext)
	{
		var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
		var protectedBytes = DataProtection.Protect(plaintextBytes);
		return Convert.ToBase64String(protectedBytes);
	}

	private static string UnprotectToken(string base64Ciphertext)
	{
		// The stored form is Base64 of the protected bytes. Invalid Base64 throws here, and Load
		// catches it.
		var protectedBytes = Convert.FromBase64String(base64Ciphertext);
		var plaintextBytes = DataProtection.Unprotect(protectedBytes);
		return Encoding.UTF8.GetString(plaintextBytes);
	}
}

public sealed class TallyConnectorException : Exception
{
	public TallyConnectorException(string message) : base(message) { }
	public TallyConnectorException(string message, Exception inner) : base(message, inner) { }
}

public sealed record TallyDetectResult(
	bool Reachable,
	List<string> CompanyNames,
	string Message
);

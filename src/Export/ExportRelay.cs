using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace GarleRia.Export;

/// <summary>
/// Outbound relay worker. It keeps asking Elvolia "any Export Reports request for this pairing?" with an
/// ordinary outbound HTTPS request, so the office network opens nothing. Each request it picks up runs against
/// the local Tally (sync) or the data saved on this PC, and the result is posted back.
///
///  • Adaptive polling: ~0.7s while the server says it is hot or a request was just picked up, 4s while idle,
///    10s after an error.
///  • Parallel requests: they do not queue behind each other; everything but sync shares a small work queue.
///  • The server's "jobs_busy" flag is trusted for 30s after it was last seen and is handed to the syncer.
/// </summary>
public sealed class ExportRelay
{
    private readonly ConnectorCredentials _creds;
    /// <summary>
    /// The 120s timeout also covers backup uploads and downloads.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };
    private readonly TallyConnection _tally = new();
    private readonly ConcurrentDictionary<string, byte> _running = new();   // ticket ids in flight
    private readonly SemaphoreSlim _reportSlots = new(2, 2);                // requests other than sync: 2 at a time
    private volatile bool _jobsBusy;
    private DateTime _lastErrorLog = DateTime.MinValue;
    private DateTime _jobsBusySeen = DateTime.MinValue;

    // Next poll comes ~700ms after the previous response while hot, 4s while idle.
    private static readonly TimeSpan HotPoll = TimeSpan.FromMilliseconds(700);
    private static readonly TimeSpan ColdPoll = TimeSpan.FromSeconds(4);

    // The poll reply is only trusted for 30s after it has been seen. If we stop hearing from Elvolia (server
    // down, network hiccup, our own clock), an old "busy" must not block every report forever.
    private bool JobsBusy => _jobsBusy && (DateTime.UtcNow - _jobsBusySeen) < TimeSpan.FromSeconds(30);

    public ExportRelay(ConnectorCredentials creds) => _creds = creds;

    /// <summary>
    /// The trailing slash is trimmed so that paths starting with "/" never produce "//".
    /// </summary>
    private string Base => (_creds.ApiBaseUrl ?? "").TrimEnd('/');

    private HttpRequestMessage Req(HttpMethod m, string path, JsonNode? body = null)
    {
        var r = new HttpRequestMessage(m, Base + path);
        r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _creds.DeviceToken ?? "");
        if (body != null) r.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return r;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var delay = ColdPoll;
                try
                {
                    // Unpaired or with no base URL, the loop only waits ColdPoll and checks again.
                    if (_creds.IsPaired && Base.Length > 0) delay = await PollOnceAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    // An error is logged at most once per 2 minutes, so a long outage does not
                    // flood the log while polling continues every 10s.
                    if (DateTime.UtcNow - _lastErrorLog > TimeSpan.FromMinutes(2))
                    {
                        _lastErrorLog = DateTime.UtcNow;
                        Logger.Warn("Export Reports: couldn't check for report requests (" + ex.Message + "). Will keep trying.");
                    }
                    delay = TimeSpan.FromSeconds(10);            // error: slow down a little, keep trying
                }
                // Cancellation during the wait ends the loop immediately instead of after up to
                // 10s.
                try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { return; }
            }
        }
        catch (Exception ex) { Logger.Warn("Export Reports stopped: " + ex.Message); }
    }
    /// <summary>One poll: returns how soon to poll next (HotPoll while busy, ColdPoll while idle).</summary>
    private async Task<TimeSpan> PollOnceAsync(CancellationToken ct)
    {
        using var resp = await _http.SendAsync(Req(HttpMethod.Get, "/export-reports/connector-api/relay"), ct);
        // A missing endpoint waits 60s between polls rather than hammering the server.
        if (resp.StatusCode == HttpStatusCode.NotFound) return TimeSpan.FromSeconds(60);   // server not updated
        // A revoked device waits 30s. The loop keeps going so that re-pairing takes effect without
        // a restart.
        if (resp.StatusCode == HttpStatusCode.Unauthorized) return TimeSpan.FromSeconds(30); // not paired any more
        var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct))?.AsObject();
        // A reply that does not parse or lacks ok=true is treated as idle, and jobs_busy keeps its
        // old value and timestamp.
        if (json == null || json["ok"]?.GetValue<bool>() != true) return ColdPoll;

        var hot = json["hot"]?.GetValue<bool>() ?? false;
        // The timestamp is set with the flag, so JobsBusy drops back to false 30s after the last
        // good reply.
        _jobsBusy = json["jobs_busy"]?.GetValue<bool>() ?? false;
        _jobsBusySeen = DateTime.UtcNow;
        foreach (var r in json["requests"]?.AsArray() ?? new JsonArray())
        {
            var id = r?["id"]?.GetValue<string>();
            // TryAdd is the only guard against running one ticket twice. The server may list a
            // ticket again on the next poll while its handler is still running; the id stays in
            // _running until that handler ends.
            if (string.IsNullOrEmpty(id) || !_running.TryAdd(id, 0)) continue;   // already being handled
            var req = r!.AsObject();
            // The work is fire-and-forget, so one slow request never delays the next poll.
            // CancellationToken.None makes sure the task itself always starts, while HandleAsync
            // still watches ct and can stop early.
            _ = Task.Run(async () =>
            {
                try { await HandleAsync(req, ct); }
                finally { _running.TryRemove(id, out _); }
            }, CancellationToken.None);
            // Picking up a ticket forces the next poll to HotPoll, even when the server's "hot"
            // was false.
            hot = true;   // a ticket was just picked up — keep polling fast
        }
        return hot ? HotPoll : ColdPoll;
    }

    private async Task PostAsync(string path, JsonObject body, CancellationToken ct)
    {
        // small retry — progress posts and the final result must not be lost to a blip.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var r = await _http.SendAsync(Req(HttpMethod.Post, path, body), ct);
                // Any status below 500, including 4xx, ends the retries, because only server-side
                // errors are worth repeating.
                if ((int)r.StatusCode < 500) return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch when (attempt < 2) { }
            // The waits grow 1s, then 2s, then 3s. Exceptions are swallowed only on the first two
            // attempts; one on the third attempt reaches the caller.
            await Task.Delay(1000 * (attempt + 1), ct);
        }
    }

    /// <summary>
    /// Handle one claimed ticket and ALWAYS post a final result (with the error, if any).
    /// </summary>
    private async Task HandleAsync(JsonObject req, CancellationToken ct)
    {
        var id = req["id"]!.GetValue<string>();
        var kind = req["kind"]?.GetValue<string>() ?? "";
        var company = (req["company"]?.GetValue<string>() ?? "").Trim();
        var p = req["payload"] as JsonObject ?? new JsonObject();

        string status = "done"; JsonNode? result = null; string? err = null; string? code = null;
        bool heavySlot = false;
        try
        {
            // An empty company fails before any slot is taken or backup is fetched. The failure is
            // still posted as the result.
            if (company.Length == 0)
                throw new ExportUserException("Select which Tally company to use on the Tally Connecting page first.");
            if (kind != "sync")
            {
                // Sync never takes a slot. This keeps a long sync from blocking, or being blocked
                // by, the two concurrent report requests.
                await _reportSlots.WaitAsync(ct);
                heavySlot = true;
            }
            // Requests that read a saved year first restore what this PC has lost from the backup.
            var needsSavedData = (kind == "sync" || kind == "status" || kind == "preview" || kind == "data" ||
                                  kind == "prepare" || kind == "xlsx") &&
                                 p["fy_start"] != null;
            if (needsSavedData)
                await RestoreIfMissingAsync(id, company, Fy(p), p["full"]?.GetValue<bool>() ?? false, ct);
            switch (kind)
            {
                case "sync": result = await SyncAsync(id, company, p, ct); break;
                case "status": result = Status(company, p); break;
                case "preview": result = Preview(company, p); break;
                case "data": result = Data(company, p); break;
                case "prepare": result = Prepare(company, p); break;
                case "xlsx": result = Xlsx(company, p); break;
                case "delete": result = Delete(company, p); break;
                default:
                    throw new ExportUserException("This connector doesn't know that request — update the GarleRia.");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (ExportUserException uex)
        {
            status = "failed"; err = uex.Message; code = uex.Code; result = new JsonObject();
        }
        catch (TallyConnectorException tex)
        {
            // Technical details stay in the diagnostic log; the person sees only the clear message.
            var dl = tex.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            Logger.Warn($"Export Reports '{kind}' stopped: {tex.Message} [{tex.InnerException?.GetType().Name}: {tex.InnerException?.Message}] {dl}");
            status = "failed";
            err = tex.Message;
            result = new JsonObject();
        }
        catch (Exception ex)
        {
            Logger.Error($"Export Reports '{kind}' failed: {ex}");
            status = "failed";
            err = $"The connector couldn't finish this ({ex.GetType().Name}: {ex.Message}).";
            result = new JsonObject();
        }
        finally
        {
            // The slot is released only if it was actually taken. A cancellation while waiting in
            // WaitAsync leaves heavySlot false, so the semaphore count stays at 2.
            if (heavySlot) _reportSlots.Release();
            // Only fires if something genuinely large is held.
            if (kind != "sync" && GC.GetTotalMemory(false) > 250L * 1024 * 1024) LocalStore.Trim();
        }
        try
        {
            await PostAsync($"/export-reports/connector-api/relay/{Uri.EscapeDataString(id)}/result",
                new JsonObject { ["status"] = status, ["result"] = result, ["error"] = err, ["code"] = code }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
            { Logger.Warn("Export Reports: couldn't send the result back to Elvolia (" + ex.Message + ")."); }
    }

    private static int Fy(JsonObject p)
    {
        if (p["fy_start"] is JsonValue v &&
            (v.TryGetValue(out int y) || v.TryGetValue(out string? s) && int.TryParse(s, out y))) return y;
        throw new ExportUserException("Choose the financial year first.");
    }

    private static (Book book, JsonObject info) Need(string company, int fy)
    {
        var b = LocalStore.GetBook(company, fy);
        if (b == null) throw new ExportUserException(
            $"This PC has no synced data for FY {fy}-{(fy + 1) % 100:D2} of “{company}” yet — click Sync from Tally first.", "no_local_data");
        return b.Value;
    }

    // --- handlers -------------------------------------------------------------------------------------------

    /// <summary>Syncs the chosen year from Tally with progress posts, then uploads the encrypted backups of
    /// that year and of the company's ids to Elvolia and reports whether they were saved.</summary>
    private async Task<JsonObject> SyncAsync(string id, string company, JsonObject p, CancellationToken ct)
    {
        int fy = Fy(p);
        var today = DateOnly.FromDateTime(DateTime.Now);
        var t = p["today"]?.GetValue<string>();
        // The requester's "today" replaces this PC's date when it parses, so the year end is
        // judged by the requester's date.
        if (t != null && Py.TryDate(t, out var td)) today = td;
        bool full = p["full"]?.GetValue<bool>() ?? false;
        if (p["seed_tags"] is JsonObject seed && seed.Count > 0)
            LocalStore.SeedTags(company, seed.Select(kv => (name: kv.Key,
                id: kv.Value is JsonValue jv && jv.TryGetValue(out int v) ? v : 0)).Where(x => x.id > 0));
        // The lambda is read each time the syncer asks, so it sees the latest poll reply and the
        // 30s expiry.
        var sy = new ExportSyncer(_tally, _creds.TallyHost, _creds.TallyPort, () => JobsBusy);
        DateTime last = DateTime.MinValue; int lastPct = -1;
        void Progress(SyncProgress sp)
        {
            // A progress post is skipped when the percentage is unchanged and less than 3s have
            // passed. Any post is also skipped within 800ms of the last one. Example: 40% sent at
            // 0s, 40% at 2s skipped, 41% at 0.5s skipped, 41% at 1s sent.
            if (sp.Pct == lastPct && DateTime.UtcNow - last < TimeSpan.FromSeconds(3)) return;
            if (DateTime.UtcNow - last < TimeSpan.FromMilliseconds(800)) return;
            last = DateTime.UtcNow; lastPct = sp.Pct;
            // This post is not awaited, so a slow server never holds up the sync. Progress posts
            // can therefore arrive out of order.
            _ = PostAsync($"/export-reports/connector-api/relay/{Uri.EscapeDataString(id)}/progress",
                new JsonObject { ["pct"] = sp.Pct, ["detail"] = sp.Detail }, ct);
        }
        Progress(new SyncProgress(2, "Connecting to Tally"));
        var summary = await sy.SyncAsync(company, fy, today, full, Progress, ct);
        Progress(new SyncProgress(98, "Saving the encrypted backup on Elvolia"));
        bool backedUp = await UploadBackupAsync(id, "year", LocalStore.ExportYear(company, fy), ct);
        // &= does not short-circuit, so the ids upload runs even when the year upload failed. Both
        // must succeed for "saved".
        backedUp &= await UploadBackupAsync(id, "ids", LocalStore.ExportIds(company), ct);
        summary["backup"] = backedUp ? "saved" : "failed";
        return summary;
    }

    /// <summary>Posts a gzip backup ("year" or "ids") to Elvolia's backup store. Best-effort: the data
    /// already sits on this PC, so an upload failure only costs the copy on Elvolia.</summary>
    private async Task<bool> UploadBackupAsync(string relayId, string kind, byte[]? gz, CancellationToken ct)
    {
        // Null means there is nothing to back up. That is not a failure, so the "backup" flag
        // stays "saved".
        if (gz == null) return true;
        try
        {
            using var r = new HttpRequestMessage(HttpMethod.Post,
                Base + "/export-reports/connector-api/relay/" + Uri.EscapeDataString(relayId) + "/backup?kind=" + kind);
            r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _creds.DeviceToken ?? "");
            r.Content = new ByteArrayContent(gz);
            r.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var resp = await _http.SendAsync(r, ct);
            if (resp.IsSuccessStatusCode) return true;
            Logger.Warn($"Export Reports: Elvolia didn't keep the backup ({(int)resp.StatusCode}). The data is still on this PC; the next sync tries again.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
            { Logger.Warn("Export Reports: couldn't send the backup to Elvolia (" + ex.Message + "). The data is still on this PC; the next sync tries again."); }
        return false;
    }

    /// <summary>Gets the gzip backup of one year ("year", fy) or the company's stable list ("ids"). Null when
    /// there is no backup or the fetch failed — restoring is always optional, never a reason to stop.</summary>
    private async Task<byte[]?> DownloadBackupAsync(string relayId, string kind, int fy, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.SendAsync(Req(HttpMethod.Get,
                $"/export-reports/connector-api/relay/{Uri.EscapeDataString(relayId)}/backup?kind={kind}&fy={fy}"), ct);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadAsByteArrayAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn("Export Reports: couldn't fetch the backup from Elvolia (" + ex.Message + ").");
            return null;
        }
    }

    /// <summary>
    /// Before serving a request, rebuild whatever this PC has lost from Elvolia's encrypted backup — the
    /// stable party list and the year being reported. Whatever the PC does hold is never overwritten.
    /// </summary>
    private async Task RestoreIfMissingAsync(string relayId, string company, int fy, bool full, CancellationToken ct)
    {
        // The ids are restored before the year, whatever the year step decides, since every year's
        // data refers to them.
        if (!LocalStore.HasIds(company))
        {
            var ids = await DownloadBackupAsync(relayId, "ids", 0, ct);
            if (ids != null && LocalStore.ImportIds(company, ids))
                Logger.Info("Export Reports: Elvolia IDs for '" + company + "' restored from the backup.");
        }
        // Pull the year only when it's missing — and never for a full re-pull, which must fetch fresh from Tally.
        if (full || LocalStore.SavedAt(company, fy) != null) return;
        byte[]? gz = await DownloadBackupAsync(relayId, "year", fy, ct);
        if (gz == null) return;
        try { if (LocalStore.ImportYear(company, fy, gz)) Logger.Info($"Export Reports: FY{fy} of '{company}' restored from the backup on Elvolia."); }
        catch (Exception ex) { Logger.Warn("Export Reports: the backup couldn't be used (" + ex.GetType().Name + ") — syncing from Tally instead."); }
    }

    /// <summary>Is there a copy for the chosen year? Includes the saved sync's summary.</summary>
    private static JsonObject Status(string company, JsonObject p)
    {
        int fy = Fy(p);
        var b = LocalStore.GetBook(company, fy);
        if (b == null) return new JsonObject { ["has_data"] = false };
        // Status passes zeros and an empty string because no sync has run in this request.
        var j = ExportSyncer.Summary(b.Value.Book, b.Value.Info, 0, 0, "");
        j["has_data"] = true;
        return j;
    }

    /// <summary>
    /// Delete one year's downloaded copy from this computer — frees disk space and leaves that year to be
    /// fetched fresh from Tally. With fy_start omitted, deletes every year of this company from this PC.
    /// Never touches Tally.
    /// </summary>
    private static JsonObject Delete(string company, JsonObject p)
    {
        // If fy_start is absent, fy is null, which deletes every year of the company. A present
        // but unreadable fy_start throws instead.
        int? fy = p["fy_start"] != null ? Fy(p) : null;
        return new JsonObject { ["deleted"] = LocalStore.Delete(company, fy) };
    }

    private static ReportConfig Cfg(Book book, JsonObject p)
    {
        var c = p["config"] as JsonObject ?? new JsonObject();
        return ReportConfig.Normalise(c, book);
    }

    /// <summary>Reads and clamps the requester's "limit" payload field to the given default (preview is a
    /// small grid; data is the whole report) and the absolute 5000-row ceiling either way.</summary>
    private static int Limit(JsonObject p, int def)
    {
        // A limit that is missing, not an int, or 0 or below uses the default. 9000 becomes 5000.
        // The default itself is used as given.
        if (p["limit"] is JsonValue v && v.TryGetValue(out int n) && n > 0) return Math.Min(n, 5000);
        return def;
    }

    private static JsonArray Rows(Report rep, int limit, string mode)
    {
        var arr = new JsonArray();
        foreach (var r in rep.Rows.Take(limit))
            arr.Add(new JsonObject
            {
                ["kind"] = r.Kind,
                ["cells"] = new JsonArray(rep.Columns.Select(c => (JsonNode?)JsonValue.Create(
                    ReportRender.CellText(c, r.Cells.TryGetValue(c.Key, out var v) ? v : "", mode))).ToArray())
            });
        return arr;
    }

    /// <summary>The saved report's identity and size — sent with every preview answer, so the website
    /// can show what it has opened (and check that the structural settings still match what it holds).</summary>
    private static JsonObject Meta(Report rep, ReportConfig cfg)
    {
        var j = new JsonObject
        {
            ["name"] = rep.Name, ["company"] = rep.Company,
            ["date_from"] = rep.DateFrom, ["date_to"] = rep.DateTo,
            ["entry_mode"] = rep.EntryMode, ["ledger_count"] = rep.LedgerCount,
            ["record_count"] = rep.RecordCount,
        };
        // coa and detailed reports' settings decide the SHAPE of the table, so the format travels with them.
        if (cfg.Format is "detailed" or "coa") j["format"] = cfg.Format;
        return j;
    }

    private static JsonObject Preview(string company, JsonObject p)
    {
        var (book, info) = Need(company, Fy(p));
        var cfg = Cfg(book, p);
        var rep = ReportEngine.Build(book, cfg);
        string mode = cfg.AmountFormat;
        return new JsonObject
        {
            ["columns"] = new JsonArray(rep.Columns.Select(c => (JsonNode?)new JsonObject
                { ["key"] = c.Key, ["label"] = c.Label, ["kind"] = c.Kind, ["toggle"] = c.Toggle,
                  ["collapsed"] = c.Collapsed, ["has_sub"] = c.HasSub, ["sub"] = c.Sub, ["band"] = c.Band }).ToArray()),
            ["rows"] = Rows(rep, Limit(p, 200), mode),
            ["total_rows"] = rep.Rows.Count, ["meta"] = Meta(rep, cfg),
            ["period"] = ReportRender.PeriodText(rep.DateFrom, rep.DateTo),
            ["amounts_in"] = ReportRender.AmountsIn(mode),
        };
    }

    private static JsonObject Data(string company, JsonObject p)
    {
        var (book, info) = Need(company, Fy(p));
        var cfg = Cfg(book, p);
        var rep = ReportEngine.Build(book, cfg);
        var (passed, controls) = ReportEngine.RunControls(book, cfg);
        // Diagnose runs only when a control failed, so a passing report skips that work.
        var failed = passed ? null : ReportRender.Diagnose(book, controls);   // only on the problem path
        return new JsonObject
        {
            ["name"] = rep.Name, ["period"] = ReportRender.PeriodText(rep.DateFrom, rep.DateTo), ["lakh"] = cfg.AmountFormat == "lakh",
            ["amounts_in"] = ReportRender.AmountsIn(cfg.AmountFormat),
            ["columns"] = new JsonArray(rep.Columns.Select(c => (JsonNode?)new JsonObject
                { ["label"] = c.Label, ["kind"] = c.Kind }).ToArray()),
            ["rows"] = Rows(rep, Limit(p, 1000), cfg.AmountFormat),
            ["total_rows"] = rep.Rows.Count, ["passed"] = passed, ["check"] = failed?["text"]?.GetValue<string>(),
        };
    }

    /// <summary>
    /// Validate, run the controls, build the report, and return enough to display AND to write the Excel
    /// file: the normalised report config (so the website re-ships the exact same settings to /xlsx), the
    /// control results (each capped at 200 rows), the diagnosis when a control failed, the row count, and
    /// the book's voucher, entry and ledger counts for the confirmation message.
    /// </summary>
    private static JsonObject Prepare(string company, JsonObject p)
    {
        var (book, info) = Need(company, Fy(p));
        var cfg = Cfg(book, p);
        // A coa report, or LedgerMode "all", needs no selection. Any other mode must pick at least
        // one ledger or party.
        if (cfg.Format != "coa" && cfg.LedgerMode != "all" && ReportEngine.SelectedKeys(book, cfg).Count == 0)
            throw new ExportUserException("Choose at least one ledger or party.");
        var (passed, controls) = ReportEngine.RunControls(book, cfg);
        var rep = ReportEngine.Build(book, cfg);
        foreach (var ctl in controls)
        {
            var rows = ctl!["rows"]!.AsArray();
            // Nodes already attached to a parent cannot be added to another array, so the first
            // 200 are deep-cloned.
            if (rows.Count > 200)
                ctl["rows"] = new JsonArray(rows.Take(200).Select(r => r?.DeepClone()).ToArray());
        }
        return new JsonObject
        {
            ["passed"] = passed,
            ["config"] = cfg.ToJson(),
            ["controls"] = controls,
            ["diagnosis"] = passed ? null : ReportRender.Diagnose(book, controls),
            ["row_count"] = rep.Rows.Count,
            ["counts"] = new JsonObject
            {
                ["vouchers"] = book.VoucherOrder.Count,
                ["entries"] = book.ByLedger.Values.Sum(l => l.Count),
                ["ledgers"] = book.AllKeys().Count,
            },
        };
    }

    /// <summary>Build the .xlsx from the saved report and return the file base64-encoded. Writes nothing to
    /// Tally under any circumstance.</summary>
    private static JsonObject Xlsx(string company, JsonObject p)
    {
        var (book, info) = Need(company, Fy(p));
        var cfg = Cfg(book, p);
        var rep = ReportEngine.Build(book, cfg);
        byte[] bytes = XlsxWriter.Build(rep, p["firm"]?.GetValue<string>() ?? "", p["gstin"]?.GetValue<string>() ?? "");
        // Reject a file that's too large with a clear message.
        if (bytes.Length > 34L << 20)
            throw new ExportUserException(
                $"This report is too large for one Excel file ({rep.Rows.Count:N0} rows, {bytes.Length / (1024 * 1024)} MB). Choose a shorter period or fewer ledgers.");
        // Only letters, digits, space, underscore, dot and hyphen are kept. "P&L: Q1/24" becomes
        // "PL Q124". An empty result falls back to "Report".
        var safe = new string(rep.Name.Where(ch => char.IsLetterOrDigit(ch) || " _.-".Contains(ch)).ToArray()).Trim();
        return new JsonObject
        {
            ["filename"] = (safe.Length > 0 ? safe : "Report") + ".xlsx",
            ["file_b64"] = Convert.ToBase64String(bytes),
            ["rows"] = rep.Rows.Count,
        };
    }
}

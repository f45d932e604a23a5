using System.Globalization;
using System.Text.Json;

namespace GarleRia;

// The connector's running brain: one heartbeat loop and one job-poll/process loop that run concurrently.
// A single failed job must never crash either loop - every per-job step that
// can fail is wrapped so the loop keeps polling for the next job.
public sealed class JobManager
{
    private readonly ElvoliaConnection _elvolia;
    private readonly TallyConnection _tally;
    private readonly ConnectorCredentials _credentials;
    private readonly ConnectorStatus _status;
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(18);
    private static readonly TimeSpan JobPollInterval = TimeSpan.FromSeconds(4);
    private static readonly int MaxSubmitRetries = 3;

    public JobManager(ElvoliaConnection elvolia, TallyConnection tally, ConnectorCredentials credentials, ConnectorStatus? status = null)
    {
        _elvolia = elvolia;
        _tally = tally;
        _credentials = credentials;
        _status = status ?? new ConnectorStatus();
    }

    // Shared live-state object for the status UI - reads reflect whatever the loops last recorded.
    public ConnectorStatus Status => _status;

    // Elvolia answers with this error once the device token has been revoked or is unknown.
    private static bool IndicatesInvalidToken(string? error) =>
        !string.IsNullOrEmpty(error) && error.Contains("Invalid or unrecognized device token", StringComparison.OrdinalIgnoreCase);

    public async Task RunAsync(CancellationToken ct)
    {
        using var internalCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var heartbeatTask = HeartbeatLoopAsync(internalCts.Token);
        var jobPollTask = JobPollLoopAsync(internalCts.Token);

        // Whichever loop finishes first decides the outcome. A loop only ends on cancellation or
        // on an escaping exception such as RePairingRequiredException.
        var first = await Task.WhenAny(heartbeatTask, jobPollTask);

        // If one loop ends (e.g. the disconnect flow cancelled us), stop both and wait for a clean unwind.
        if (!internalCts.IsCancellationRequested)
        {
            // Cancelling the linked source stops the surviving loop as well. The caller's token is
            // left untouched.
            internalCts.Cancel();
        }

        // Wait for both loops so neither keeps running after RunAsync returns. Only cancellation
        // is swallowed here; any other fault from the second loop still propagates.
        try { await Task.WhenAll(heartbeatTask, jobPollTask); }
        catch (OperationCanceledException) { /* expected when the other loop cancels us */ }

        if (first.IsFaulted)
        {
            // GetResult rethrows the original exception rather than an AggregateException, so
            // callers can catch RePairingRequiredException directly.
            first.GetAwaiter().GetResult(); // rethrow the first failure for the caller (Program.Main) to see
        }
    }

    // Elvolia expects a heartbeat roughly every 20s; it flips this connector to "offline" after 60s of silence.
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // DoHeartbeatAsync catches only ElvoliaApiException. RePairingRequiredException
            // escapes and ends this loop, which in turn shuts down RunAsync.
            await DoHeartbeatAsync(ct);
            // At 18s the heartbeat interval leaves a margin under the roughly 20s cadence Elvolia
            // expects.
            try { await Task.Delay(HeartbeatInterval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task DoHeartbeatAsync(CancellationToken ct)
    {
        // Detect Tally FIRST, on its own - this must work even when the Elvolia heartbeat request fails or
        // the network is unavailable, so the locally configured host/port is always what gets checked.
        TallyDetectResult detect = await _tally.DetectAsync(_credentials.TallyHost, _credentials.TallyPort, ct);
        // Status is updated from the local detect before any network call, so the UI reflects
        // Tally even while Elvolia is unreachable.
        _status.TallyDetected = detect.Reachable;
        _status.CompanyNames = detect.CompanyNames;

        try
        {
            // Both the reachability flag and the company names reported are exactly what the local
            // detect just saw.
            HeartbeatResponseDto response = await _elvolia.HeartbeatAsync(detect.Reachable, detect.CompanyNames, Program.ConnectorVersion, ct);
            if (!response.Ok)
            {
                _status.ConnectedToElvolia = false;
                // A revoked or unknown token cannot recover by retrying. Throwing here ends the
                // heartbeat loop instead of logging the same rejection every 18s.
                if (IndicatesInvalidToken(response.Error))
                {
                    throw new RePairingRequiredException();
                }
                Logger.Error($"Heartbeat rejected by Elvolia: {response.Error}. Your pairing may have been revoked — re-pair the connector from the Tally Connecting page.");
                return;
            }

            _status.ConnectedToElvolia = true;
            _status.LastHeartbeatAt = DateTime.Now;

            // Elvolia may override the Tally address - save it if it changed.
            if (!string.IsNullOrEmpty(response.Host) && response.Port.HasValue && (response.Host != _credentials.TallyHost || response.Port.Value != _credentials.TallyPort))
            {
                Logger.Info($"Tally address updated from Elvolia: {response.Host}:{response.Port}");
                // This address is persisted before the next heartbeat, so every later detect and
                // job targets the overridden host and port.
                _credentials.TallyHost = response.Host!;
                _credentials.TallyPort = response.Port.Value;
                // Saving only when something changed avoids rewriting the credential file on every
                // heartbeat.
                CredentialStore.Save(_credentials);
            }

            if (detect.Reachable)
            {
                Logger.Success(detect.CompanyNames.Count > 0
                    ? $"Heartbeat OK — Tally detected, {(detect.CompanyNames.Count == 1 ? "company" : "companies")}: {string.Join(", ", detect.CompanyNames)}"
                    : "Heartbeat OK — Tally detected, no company currently open");
            }
            else
            {
                Logger.Warn($"Heartbeat OK, but Tally isn't reachable ({detect.Message}).");
            }
        }
        catch (ElvoliaApiException ex)
        {
            _status.ConnectedToElvolia = false;
            Logger.Error("Couldn't reach Elvolia for a heartbeat", ex);
        }
    }

    // Polls for new jobs every ~4s. A failure in one iteration never stops the next one.
    private async Task JobPollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Any failure other than cancellation or re-pairing is logged and swallowed, so
                // the next poll still happens 4s later.
                await PollAndProcessJobsAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not RePairingRequiredException)
            {
                Logger.Error("Unexpected error while polling for jobs", ex);
            }

            try { await Task.Delay(JobPollInterval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task PollAndProcessJobsAsync(CancellationToken ct)
    {
        GetJobsResponseDto response;
        try
        {
            response = await _elvolia.GetJobsAsync(ct);
        }
        catch (ElvoliaApiException ex)
        {
            Logger.Error("Couldn't reach Elvolia to check for jobs", ex);
            return;
        }

        if (!response.Ok)
        {
            // Uses the same token check as the heartbeat. The exception passes through the loop's
            // filter and ends the poll loop.
            if (IndicatesInvalidToken(response.Error))
            {
                throw new RePairingRequiredException();
            }
            Logger.Error($"Elvolia rejected the jobs request: {response.Error}");
            return;
        }

        foreach (TallyJobDto job in response.Jobs)
        {
            // Cancellation is checked between jobs so a shutdown doesn't start a fresh job. A job
            // already started runs until its own awaits observe the token.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Jobs run one at a time, in the order Elvolia returned them.
            await ProcessJobAsync(job, ct);
        }
    }

    private async Task ProcessJobAsync(TallyJobDto job, CancellationToken ct)
    {
        Logger.Info($"Claimed job {job.Id} ({job.JobType}) — target company: {job.TargetCompany ?? "(none)"}");

        Dictionary<string, object?>? resultPayload = null;
        string? errorMessage = null;

        try
        {
            // "send_autopost_xml" deliberately shares the "send_xml" handler. An unknown type
            // becomes a reported job failure, not a crash.
            resultPayload = job.JobType switch
            {
                "fetch_coa" => await RunFetchCoaAsync(job, ct),
                "send_xml" => await RunSendXmlAsync(job, ct),
                "fetch_ledger_data" => await RunFetchLedgerDataAsync(job, ct),
                "send_autopost_xml" => await RunSendXmlAsync(job, ct),
                _ => throw new TallyConnectorException($"Unknown job type '{job.JobType}' — this connector may need updating.")
            };
        }
        catch (TallyConnectorException ex)
        {
            // TallyConnectorException messages are written for the user and are passed to Elvolia
            // unchanged.
            errorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            // Unexpected (e.g. a flaky mid-job Tally drop that slips past the retries) - still report it
            // so this one job fails cleanly instead of taking the poll loop down with it.
            errorMessage = $"Unexpected error: {ex.Message}";
        }

        string status = errorMessage is null ? "completed" : "failed";
        // The result is submitted even for failed jobs, so Elvolia learns about every failure. On
        // failure the payload is null.
        bool submitted = await SubmitResultWithRetryAsync(job.Id, status, resultPayload, errorMessage, ct);

        _status.LastJobAt = DateTime.Now;
        // The job counters record the job's own outcome, independent of whether reporting it
        // succeeded.
        if (errorMessage is not null)
        {
            _status.JobsFailed++;
            Logger.Error($"Job {job.Id} failed: {errorMessage}");
        }
        else
        {
            _status.JobsProcessed++;
            Logger.Success($"Job {job.Id} completed and reported to Elvolia.");
        }

        if (!submitted)
        {
            // MaxSubmitRetries is 3, so this message always reports "after 3 attempts". When
            // Elvolia rejected outright it is also printed, though only one attempt was made.
            Logger.Warn($"Couldn't report the result for job {job.Id} to Elvolia after {MaxSubmitRetries} attempts — it will be retried automatically.");
        }
    }

    // --- Job handlers and HTTP helpers ---------------------------------

    private async Task<Dictionary<string, object?>> RunFetchCoaAsync(TallyJobDto job, CancellationToken ct)
    {
        // Every export below needs a company. The null-forgiving TargetCompany uses later rely on
        // this guard.
        if (string.IsNullOrWhiteSpace(job.TargetCompany))
        {
            throw new TallyConnectorException("Elvolia didn't specify which Tally company to sync — select one on the Tally Connecting page first.");
        }

        // Pull all the masters Elvolia needs for "master sync" (ledgers, groups, stock and statutory data) in one job,
        // so each finished Connecting Job row reports the full snapshot.
        string ledgersXml = await _tally.ExportCoaAsync(_credentials.TallyHost, _credentials.TallyPort, job.TargetCompany!, ct);
        List<LedgerInfo> ledgers = XMLProcessor.ParseCoaResponseFlat(ledgersXml);
        // The flat parse is tried first. The native ledger-block parse is only a fallback when
        // flat yields zero ledgers.
        if (ledgers.Count == 0)
        {
            ledgers = XMLProcessor.ParseCoaResponseNativeLedgerBlocks(ledgersXml);
        }
        // Still nothing recognized -> this is almost always Tally's browser-page/error XML (e.g. an
        // unrecognized table id, a missing company, or a version-specific schema difference), not a
        // genuinely empty chart of accounts. Dump the raw response so it can be diagnosed from logs/UI
        // instead of staying a black box.
        if (ledgers.Count == 0)
        {
            string rawSnippet = XMLProcessor.ExtractDiagnosticWindow(ledgersXml);
            Logger.Warn($"Tally's Chart of Accounts response for '{job.TargetCompany}' didn't match any known shape. Raw response for diagnosis: {rawSnippet}");
            // Of all the exports in this job, only the ledger list is mandatory. Zero ledgers
            // fails the whole job.
            throw new TallyConnectorException("Tally didn't return any Chart of Accounts data — make sure the right company is open and loaded in Tally, then try syncing again.");
        }

        var ledgersOut = new List<object?>();
        foreach (LedgerInfo l in ledgers)
        {
            ledgersOut.Add(new Dictionary<string, object?>
            {
                ["name"] = l.Name,
                ["parent_group"] = l.ParentGroup,
                ["opening_balance"] = l.OpeningBalance,
            });
        }

        // Groups (Sundry Debtors/Creditors and their hierarchy) are optional: a failure here must NOT
        // fail the whole ledger sync, since the ledger list already succeeded above.
        var groupsOut = new List<object?>();
        // Each optional export has its own try block, so one failing leaves the others and the
        // ledger list intact.
        try
        {
            string groupsXml = await _tally.ExportGroupsAsync(_credentials.TallyHost, _credentials.TallyPort, job.TargetCompany!, ct);
            List<GroupInfo> groups = XMLProcessor.ParseGroupsResponseFlat(groupsXml);

            foreach (GroupInfo g in groups)
            {
                groupsOut.Add(new Dictionary<string, object?>
                {
                    ["name"] = g.Name,
                    ["parent"] = g.Parent,
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Couldn't fetch Tally's Group hierarchy for '{job.TargetCompany}' (ledgers synced fine regardless): {ex.Message}");
        }

        // Stock data (stock groups, stock items, units) is the same kind of optional, additive
        // layer as Groups above: a failure must NOT fail the ledger/group sync already succeeded above -
        // and each of these exports is independently blanket-wrapped too, so one failing never
        // blocks the others (e.g. units failing never blocks items). Tally's stock reports are
        // legitimately empty for a books-only company, so an empty/unparseable response is a LOGGED
        // WARNING reported on the Connecting Job row, never an uncaught exception.
        var stockWarnings = new List<string>();

        var stockGroupsOut = new List<object?>();
        try
        {
            string stockGroupsXml = await _tally.ExportStockGroupsAsync(_credentials.TallyHost, _credentials.TallyPort, job.TargetCompany!, ct);
            List<StockGroupInfo> stockGroups = XMLProcessor.ParseStockGroupsResponseFlat(stockGroupsXml);

            foreach (StockGroupInfo g in stockGroups)
            {
                stockGroupsOut.Add(new Dictionary<string, object?>
                {
                    ["name"] = g.Name,
                    ["parent"] = g.Parent,
                });
            }

            // The raw-response warning only fires when Tally answered with non-blank text and
            // nothing parsed. A blank response stays silent.
            if (stockGroups.Count == 0 && !string.IsNullOrWhiteSpace(stockGroupsXml))
            {
                string rawSnippet = XMLProcessor.ExtractDiagnosticWindow(stockGroupsXml);
                Logger.Warn($"Tally's Stock Group response for '{job.TargetCompany}' had no recognizable rows. Raw response for diagnosis: {rawSnippet}");
                stockWarnings.Add("Stock Groups: Tally answered, but no Stock Group data was recognized in the response (see connector.log).");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Couldn't fetch Tally's Stock Groups for '{job.TargetCompany}' (ledgers synced fine regardless): {ex.Message}");
            // Optional-layer failures are collected into stock_sync_warnings, which despite its
            // name also gathers ledger-detail, statutory, GST-rate, voucher-type and TDS warnings.
            stockWarnings.Add($"Stock Groups: {ex.Message}");
        }

        var stockItemsOut = new List<object?>();
        try
        {
            string stockItemsXml = await _tally.ExportStockItemsAsync(_credentials.TallyHost, _credentials.TallyPort, job.TargetCompany!, ct);
            List<StockItemInfo> stockItems = XMLProcessor.ParseStockItemsResponseFlat(stockItemsXml);

            foreach (StockItemInfo s in stockItems)
            {
                stockItemsOut.Add(new Dictionary<string, object?>
                {
                    ["name"] = s.Name,
                    ["parent"] = s.Parent,
                    ["base_unit"] = s.BaseUnit,
                });
            }

            if (stockItems.Count == 0 && !string.IsNullOrWhiteSpace(stockItemsXml))
            {
                string rawSnippet = XMLProcessor.ExtractDiagnosticWindow(stockItemsXml);
                Logger.Warn($"Tally's Stock Item response for '{job.TargetCompany}' had no recognizable rows. Raw response for diagnosis: {rawSnippet}");
                stockWarnings.Add("Stock Items: Tally answered, but no Stock Item data was recognized in the response (see connector.log).");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Couldn't fetch Tally's Stock Items for '{job.TargetCompany}' (ledgers synced fine regardless): {ex.Message}");
            stockWarnings.Add($"Stock Items: {ex.Message}");
        }

        var stockUnitsOut = new List<object?>();
        try
        {
            string stockUnitsXml = await _tally.ExportStockUnitsAsync(_credentials.TallyHost, _credentials.TallyPort, job.TargetCompany!, ct);
            List<StockUnitInfo> stockUnits = XMLProcessor.ParseStockUnitsResponseFlat(stockUnitsXml);

            foreach (StockUnitInfo u in stockUnits)
            {
                stockUnitsOut.Add(new Dictionary<string, object?>
                {
                    ["name"] = u.Name,
                    ["formal_name"] = u.FormalName,
                });
            }

            if (stockUnits.Count == 0 && !string.IsNullOrWhiteSpace(stockUnitsXml))
            {
                string rawSnippet = XMLProcessor.ExtractDiagnosticWindow(stockUnitsXml);
                Logger.Warn($"Tally's Unit response for '{job.TargetCompany}' had no recognizable rows. Raw response for diagnosis: {rawSnippet}");
                stockWarnings.Add("Units: Tally answered, but no Unit data was recognized in the response (see connector.log).");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Couldn't fetch Tally's Units for '{job.TargetCompany}' (ledgers synced fine regardless): {ex.Message}");
            stockWarnings.Add($"Units: {ex.Message}");
        }

        // Extended ledger details (Alias, GSTIN, mailing address/state/PAN, registration type) - an
        // additive, optional layer on top of the just-synced ledger masters, NOT a failure path for
        // them: an empty response here is a legitimate source note worth logging, never an exception.
        // Lands as ledger_details on the job result.
        var ledgerDetailsOut = new List<object?>();
        try
        {
            string detailsXml = await _tally.ExportLedgerDetailsAsync(_credentials.TallyHost, _credentials.TallyPort, job.TargetCompany!, ct);
            List<LedgerDetailInfo> ledgerDetails = XMLProcessor.ParseLedgerDetailsResponseFlat(detailsXml);

            foreach (LedgerDetailInfo d in ledgerDetails)
            {
                ledgerDetailsOut.Add(new Dictionary<string, object?>
                {
                    ["name"] = d.Name,
                    ["alias"] = d.Alias,
                    ["mailing_name"] = d.MailingName,
                    ["mailing_address"] = d.MailingAddress,
                    ["mailing_state"] = d.MailingState,
                    ["mailing_country"] = d.MailingCountry,
                    ["mailing_pincode"] = d.MailingPincode,
                    ["pan"] = d.Pan,
                    ["gstin"] = d.Gstin,
                    ["registration_type"] = d.RegistrationType,
                    ["gst_type_of_supply"] = d.GstTypeOfSupply,
                    ["gst_duty_head"] = d.GstDutyHead,
                });
            }

            if (ledgerDetails.Count == 0 && !string.IsNullOrWhiteSpace(detailsXml))
            {
                string rawSnippet = XMLProcessor.ExtractDiagnosticWindow(detailsXml);
                Logger.Warn($"Tally's Ledger details response for '{job.TargetCompany}' had no recognizable rows. Raw response for diagnosis: {rawSnippet}");
                stockWarnings.Add("Ledger details: Tally answered, but no Alias/GSTIN/Mailing-detail data was recognized in the response (see connector.log). Ledgers themselves synced fine regardless.");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Couldn't fetch Tally's extended ledger details for '{job.TargetCompany}' (ledgers synced fine regardless): {ex.Message}");
            stockWarnings.Add($"Ledger details: {ex.Message}");
        }

        // Statutory flags per ledger (TDS, bill-wise, GST, HSN) - optional like the layers above.
        var ledgerStatutoryOut = new List<object?>();
        try
        {
            string statutoryXml = await _tally.ExportLedgerStatutoryAsync(_credentials.TallyHost, _credentials.TallyPort, job.TargetCompany!, ct);

            // "LS" rows are read with 15 columns, indexes 0-14, mapped positionally. Reordering
            // the keys below changes meaning without any error.
            foreach (string[] row in XMLProcessor.ParseFlatRows(statutoryXml, "LS", 15))
            {
                ledgerStatutoryOut.Add(new Dictionary<string, object?>
                {
                    ["name"] = row[0],
                    ["is_tds_applicable"] = row[1],
                    ["tds_deductee_type"] = row[2],
                    ["is_bill_wise_on"] = row[3],
                    ["affects_stock"] = row[4],
                    ["is_gst_applicable"] = row[5],
                    ["tax_type"] = row[6],
                    ["tds_rate_name"] = row[7],
                    ["rate_of_tax_calculation"] = row[8],
                    ["tds_category_name"] = row[9],
                    ["gst_taxability"] = row[10],
                    ["gst_rate_source"] = row[11],
                    ["hsn_source"] = row[12],
                    ["hsn_code"] = row[13],
                    ["hsn_description"] = row[14],
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Couldn't fetch ledger statutory details for '{job.TargetCompany}' (ledgers synced fine regardless): {ex.Message}");
            stockWarnings.Add($"Ledger statutory details: {ex.Message}");
        }

        var ledgerGstRateOut = new List<object?>();
        try
        {
            string gstRateXml = await _tally.ExportLedgerGstRateAsync(_credentials.TallyHost, _credentials.TallyPort, job.TargetCompany!, ct);

            // "LR" rows are read with 3 columns: name, IGST rate, then CGST rate, in that order.
            foreach (string[] row in XMLProcessor.ParseFlatRows(gstRateXml, "LR", 3))
            {
                ledgerGstRateOut.Add(new Dictionary<string, object?>
                {
                    ["name"] = row[0],
                    ["igst_rate"] = row[1],
                    ["cgst_rate"] = row[2],
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Couldn't fetch ledger GST rates for '{job.TargetCompany}' (ledgers synced fine regardless): {ex.Message}");
            stockWarnings.Add($"Ledger GST rates: {ex.Message}");
        }

        var voucherTypesOut = new List<object?>();
        try
        {
            string voucherTypesXml = await _tally.ExportVoucherTypesAsync(_credentials.TallyHost, _credentials.TallyPort, job.TargetCompany!, ct);
            List<VoucherTypeInfo> voucherTypes = XMLProcessor.ParseVoucherTypesResponseFlat(voucherTypesXml);

            foreach (VoucherTypeInfo v in voucherTypes)
            {
                voucherTypesOut.Add(new Dictionary<string, object?>
                {
                    ["name"] = v.Name,
                    ["parent"] = v.Parent,
                });
            }

            if (voucherTypes.Count == 0 && !string.IsNullOrWhiteSpace(voucherTypesXml))
            {
                string rawSnippet = XMLProcessor.ExtractDiagnosticWindow(voucherTypesXml);
                Logger.Warn($"Tally's Voucher Type response for '{job.TargetCompany}' had no recognizable rows. Raw response for diagnosis: {rawSnippet}");
                stockWarnings.Add("Voucher Types: Tally answered, but no Voucher Type data was recognized in the response (see connector.log).");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Couldn't fetch Tally's Voucher Types for '{job.TargetCompany}' (ledgers synced fine regardless): {ex.Message}");
            stockWarnings.Add($"Voucher Types: {ex.Message}");
        }

        var tdsNaturesOut = new List<object?>();
        try
        {
            string tdsNaturesXml = await _tally.ExportTdsNaturesAsync(_credentials.TallyHost, _credentials.TallyPort, job.TargetCompany!, ct);
            List<TdsNatureInfo> tdsNatures = XMLProcessor.ParseTdsNaturesResponseFlat(tdsNaturesXml);

            foreach (TdsNatureInfo n in tdsNatures)
            {
                tdsNaturesOut.Add(new Dictionary<string, object?>
                {
                    ["name"] = n.Name,
                });
            }

            if (tdsNatures.Count == 0 && !string.IsNullOrWhiteSpace(tdsNaturesXml))
            {
                string rawSnippet = XMLProcessor.ExtractDiagnosticWindow(tdsNaturesXml);
                Logger.Warn($"Tally's TDS Nature of Payment response for '{job.TargetCompany}' had no recognizable rows. Raw response for diagnosis: {rawSnippet}");
                stockWarnings.Add("TDS Nature of Payment: Tally answered, but no statutory master data was recognized in the response (see connector.log).");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Couldn't fetch Tally's TDS Nature of Payment masters for '{job.TargetCompany}' (ledgers synced fine regardless): {ex.Message}");
            stockWarnings.Add($"TDS Nature of Payment: {ex.Message}");
        }

        // groups defaults to an empty list, so an optional layer that failed serializes as [], not
        // as a missing key.
        return new Dictionary<string, object?>
        {
            ["company_name"] = job.TargetCompany,
            ["ledgers"] = ledgersOut,
            ["groups"] = groupsOut,
            ["stock_groups"] = stockGroupsOut,
            ["stock_items"] = stockItemsOut,
            ["stock_sync_warnings"] = stockWarnings,
            ["stock_units"] = stockUnitsOut,
            ["ledger_details"] = ledgerDetailsOut,
            ["ledger_statutory"] = ledgerStatutoryOut,
            ["ledger_gst_rates"] = ledgerGstRateOut,
            ["voucher_types"] = voucherTypesOut,
            ["tds_natures"] = tdsNaturesOut,
        };
    }

    private async Task<Dictionary<string, object?>> RunFetchLedgerDataAsync(TallyJobDto job, CancellationToken ct)
    {
        // Both the company and the date-range JSON are required before anything is sent to Tally.
        if (string.IsNullOrWhiteSpace(job.TargetCompany))
        {
            throw new TallyConnectorException("Elvolia didn't specify which Tally company to sync — select one on the Tally Connecting page first.");
        }
        if (string.IsNullOrWhiteSpace(job.RequestXml))
        {
            throw new TallyConnectorException("Elvolia didn't specify a date range for this sync.");
        }

        string dateFromIso;
        string dateToIso;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(job.RequestXml);
            // A JSON null becomes "". A missing property throws and is reported as an unreadable
            // date range.
            dateFromIso = doc.RootElement.GetProperty("date_from").GetString() ?? "";
            dateToIso = doc.RootElement.GetProperty("date_to").GetString() ?? "";
        }
        catch (Exception ex)
        {
            throw new TallyConnectorException("Couldn't read the requested date range: " + ex.Message);
        }

        // The exact "yyyy-MM-dd" invariant parse rejects "2025-4-1" and locale formats. No check
        // is made that the start date precedes the end date.
        if (!DateTime.TryParseExact(dateFromIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateFrom) ||
            !DateTime.TryParseExact(dateToIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTo))
        {
            throw new TallyConnectorException("Couldn't read the requested date range — expected YYYY-MM-DD.");
        }

        // Both dates are re-formatted into Tally's dd-MMM-yyyy, so 2025-04-01 is sent as
        // "01-Apr-2025".
        string voucherXml = await _tally.ExportVouchersAsync(_credentials.TallyHost, _credentials.TallyPort, job.TargetCompany!, FormatTallyDate(dateFrom), FormatTallyDate(dateTo), ct);
        List<VoucherEntryRow> rows = XMLProcessor.ParseVoucherResponseFlat(voucherXml);

        // Zero voucher rows is logged for diagnosis but still reported as a completed job with an
        // empty list.
        if (rows.Count == 0)
        {
            string rawSnippet = XMLProcessor.ExtractDiagnosticWindow(voucherXml);
            Logger.Warn($"Tally's voucher export for '{job.TargetCompany}' ({dateFromIso} to {dateToIso}) returned no rows. Raw response for diagnosis: {rawSnippet}");
        }

        var vouchersOut = new List<object?>();
        foreach (VoucherEntryRow row in rows)
        {
            // A row whose Tally date doesn't parse keeps its other fields but gets a null date.
            DateTime? parsedDate = XMLProcessor.TryParseTallyDate(row.RawDate, out DateTime parsed) ? parsed : null;
            vouchersOut.Add(new Dictionary<string, object?>
            {
                ["master_id"] = row.MasterId,
                ["date"] = parsedDate?.ToString("yyyy-MM-dd"),
                ["voucher_type"] = row.VoucherType,
                ["voucher_number"] = row.VoucherNumber,
                ["party_ledger_name"] = row.PartyLedgerName,
                ["narration"] = row.Narration,
                ["ledger_name"] = row.LedgerName,
                ["is_debit"] = row.IsDebit,
                ["amount"] = row.Amount,
            });
        }

        // Closing balance per ledger as of the range end. Deliberately wrapped separately: a failure here must
        // NOT fail the whole job, since the voucher export above already succeeded and Elvolia keeps
        // those rows - a balances gap just shows up in this connector's own log for diagnosis.
        var balancesOut = new List<object?>();
        try
        {
            // Balances are taken as of the range end date only, not per day across the range.
            string balancesXml = await _tally.ExportLedgerBalancesAsync(_credentials.TallyHost, _credentials.TallyPort, job.TargetCompany!, FormatTallyDate(dateTo), ct);
            List<LedgerBalanceInfo> balances = XMLProcessor.ParseLedgerBalancesResponseFlat(balancesXml);

            foreach (LedgerBalanceInfo b in balances)
            {
                balancesOut.Add(new Dictionary<string, object?>
                {
                    ["name"] = b.Name,
                    ["closing_balance"] = b.ClosingBalance,
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Couldn't fetch closing balances for '{job.TargetCompany}' (voucher sync completed regardless): {ex.Message}");
        }

        return new Dictionary<string, object?>
        {
            ["company_name"] = job.TargetCompany,
            ["date_from"] = dateFromIso,
            ["date_to"] = dateToIso,
            ["voucher_entries"] = vouchersOut,
            ["ledger_balances"] = balancesOut,
        };
    }

    private async Task<Dictionary<string, object?>> RunSendXmlAsync(TallyJobDto job, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(job.RequestXml))
        {
            throw new TallyConnectorException("Elvolia didn't send any XML content with this job.");
        }

        // A malformed payload is rejected here, before any XML reaches Tally.
        if (!XMLProcessor.IsWellFormedXml(job.RequestXml, out string wellFormedError))
        {
            throw new TallyConnectorException($"The XML Elvolia sent wasn't valid ({wellFormedError}) — try regenerating the file.");
        }

        // The upgraded XML, not the raw request, is what gets imported.
        string importXml = XMLProcessor.UpgradeTallySentinels(job.RequestXml);
        // Import counts come from Tally's response. A Tally-side rejection shows up in errors and
        // error_detail while the job still counts as completed.
        string tallyResponse = await _tally.SendXmlAsync(_credentials.TallyHost, _credentials.TallyPort, importXml, null, ct);
        ImportResult result = XMLProcessor.ParseImportResponse(tallyResponse);

        return new Dictionary<string, object?>
        {
            ["created"] = result.Created,
            ["altered"] = result.Altered,
            ["deleted"] = result.Deleted,
            ["ignored"] = result.Ignored,
            ["errors"] = result.Errors,
            ["error_detail"] = result.ErrorDetail,
        };
    }

    // Submits a job's result with a few retries. A failure here is logged but never crashes the connector -
    // Elvolia will re-assign the job after 5 minutes if the result never gets through.
    private async Task<bool> SubmitResultWithRetryAsync(string jobId, string status, Dictionary<string, object?>? result, string? error, CancellationToken ct)
    {
        // Only ElvoliaApiException is retried. A response with Ok=false returns false at once,
        // with no further attempts.
        int attempt = 1;
        while (attempt <= MaxSubmitRetries)
        {
            try
            {
                OkResponseDto response = await _elvolia.SubmitJobResultAsync(jobId, status, result, error, ct);
                if (response.Ok)
                {
                    return true;
                }

                Logger.Error($"Elvolia rejected the result for job {jobId}: {response.Error}");
                return false;
            }
            catch (ElvoliaApiException ex)
            {
                Logger.Warn($"Attempt {attempt}/{MaxSubmitRetries} to report job {jobId} failed: {ex.Message}");
                if (attempt < MaxSubmitRetries)
                {
                    // The backoff is 2^attempt seconds: 2s after attempt 1 and 4s after attempt 2.
                    // No delay follows the last attempt.
                    TimeSpan delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    try { await Task.Delay(delay, ct); }
                    catch (OperationCanceledException) { return false; }
                }
            }
            attempt++;
        }

        return false;
    }

    // Tally's s1list/e1list date format is "dd-MMM-yyyy" (e.g. "01-Apr-2025") - always InvariantCulture,
    // since only Tally's ASCII English month abbreviations are valid regardless of the machine's locale.
    internal static string FormatTallyDate(DateTime date) => date.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

}

/*
 * Every request to Tally goes through PostAsync. It posts the body as UTF-8 text/xml, turns an
 * unreachable host or a non-success status into TallyConnectorException, and decodes the reply
 * bytes as Latin-1 before XMLProcessor.SanitizeXml cleans them. SendXmlAsync wraps PostAsync with
 * a per-call timeout. When that timeout fires, it becomes a TallyConnectorException, while
 * cancellation from the caller still propagates. Each Export method builds its request with
 * XMLProcessor and hands it to SendXmlAsync. DetectAsync sends a fixed company-list request and
 * reports failures as a result value instead of throwing.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GarleRia;

/// <summary>
/// Talks to TallyPrime over its embedded HTTP/XML server.
///
/// We POST request XML to http://host:port and receive Tally ENVELOPE XML.
/// </summary>
public sealed class TallyConnection
{
    /// <summary>
    /// One client is shared by every call on this instance.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Fixed TDL request for a collection of companies, fetching Name plus a computed
    /// IsActiveCompany flag that compares each name with SVCurrentCompany.
    /// </summary>
    private const string ListCompaniesRequest = """
<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>ElvoliaCompanyList</ID></HEADER><BODY><DESC><TDL><TDLMESSAGE><COLLECTION NAME="ElvoliaCompanyList"><TYPE>company</TYPE><COMPUTE>IsActiveCompany : $$IsEqual:$Name:##SVCurrentCompany</COMPUTE><FETCH>Name,IsActiveCompany</FETCH></COLLECTION></TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>
""";

    public TallyConnection()
    {
        // The client's own timeout is disabled so the linked tokens decide how long to wait; the
        // default 100-second limit would cut the 180-second voucher timeout short.
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// The host is inserted as given, with no path, so the request goes to the server root.
    /// </summary>
    private static string BaseUrl(string host, int port) => $"http://{host}:{port}";

    /// <summary>
    /// Detects Tally on a specific host/port and lists its open companies.
    /// </summary>
    public async Task<TallyDetectResult> DetectAsync(string host, int port, CancellationToken ct = default)
    {
        string responseXml;
        try
        {
            // The linked source cancels when either the caller's token or the 6-second
            // DetectTimeout fires.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(DetectTimeout);
            responseXml = await PostAsync(host, port, ListCompaniesRequest, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the detection timer fired, because the filter lets the caller's
            // own cancellation propagate as an exception.
            return new TallyDetectResult(false, new List<string>(), "Tally didn't respond in time.");
        }
        catch (TallyConnectorException e)
        {
            // Connection failures and HTTP error statuses from PostAsync become a not-detected
            // result carrying their message.
            return new TallyDetectResult(false, new List<string>(), e.Message);
        }

        // A failed parse still counts as detected, since an HTTP response did arrive.
        if (!XMLProcessor.TryParseRobustly(responseXml, out var xdoc, out var parseError, out var strippedBadChars)
            || xdoc == null)
        {
            // Tally answered but its response is unreadable — it IS running.
            return new TallyDetectResult(true, new List<string>(),
                $"Tally responded, but its company list couldn't be read ({parseError}).");
        }

        // Stripping is only logged; parsing continues with the cleaned document.
        if (strippedBadChars > 0)
            Logger.Warn($"Tally's company-list response contained {strippedBadChars} invalid character(s) that had to be stripped before it could be parsed.");

        var companies = XMLProcessor.ParseCompanyNames(xdoc);

        // An empty list means Tally is reachable but reported no companies, so the raw reply is
        // logged for diagnosis.
        if (companies.Count == 0)
        {
            // The logged text is capped at 800 characters; a 1,200-character reply logs its first
            // 800 plus an ellipsis.
            var snippet = responseXml.Length > 800 ? responseXml[..800] + "…" : responseXml;
            Logger.Warn("Tally is reachable, but no <COMPANY> entry was found in its response. Raw response for diagnosis: "
                        + snippet);
            return new TallyDetectResult(true, companies,
                "Tally is running, but no company appears to be open.");
        }

        // A null message marks a clean detection with at least one company.
        return new TallyDetectResult(true, companies, null);
    }

    /// <summary>
    /// Sends an arbitrary XML request to Tally and returns the raw XML
    /// response. Exposed for import/export operations.
    /// </summary>
    public async Task<string> SendXmlAsync(
        string host,
        int port,
        string xml,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // With no timeout given, the 60-second ImportTimeout applies; the export wrappers pass 45
        // or 180 seconds instead.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? ImportTimeout);
        try
        {
            return await PostAsync(host, port, xml, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the internal timer is turned into this exception; cancellation by the caller
            // still surfaces as OperationCanceledException.
            throw new TallyConnectorException("Tally didn't respond in time — check it's running and not busy.");
        }
    }

    /// <summary>
    /// Each master-data export below builds its request XML and sends it under the 45-second
    /// ExportTimeout.
    /// </summary>
    public Task<string> ExportCoaAsync(string host, int port, string companyName, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildCoaExportRequestXml(companyName);
        return SendXmlAsync(host, port, xml, ExportTimeout, ct);
    }

    public Task<string> ExportGroupsAsync(string host, int port, string companyName, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildGroupsExportRequestXml(companyName);
        return SendXmlAsync(host, port, xml, ExportTimeout, ct);
    }

    public Task<string> ExportStockGroupsAsync(string host, int port, string companyName, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildStockGroupsExportRequestXml(companyName);
        return SendXmlAsync(host, port, xml, ExportTimeout, ct);
    }

    public Task<string> ExportStockItemsAsync(string host, int port, string companyName, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildStockItemsExportRequestXml(companyName);
        return SendXmlAsync(host, port, xml, ExportTimeout, ct);
    }

    public Task<string> ExportStockUnitsAsync(string host, int port, string companyName, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildStockUnitsExportRequestXml(companyName);
        return SendXmlAsync(host, port, xml, ExportTimeout, ct);
    }

    public Task<string> ExportVoucherTypesAsync(string host, int port, string companyName, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildVoucherTypesExportRequestXml(companyName);
        return SendXmlAsync(host, port, xml, ExportTimeout, ct);
    }

    public Task<string> ExportTdsNaturesAsync(string host, int port, string companyName, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildTdsNaturesExportRequestXml(companyName);
        return SendXmlAsync(host, port, xml, ExportTimeout, ct);
    }

    public Task<string> ExportLedgerDetailsAsync(string host, int port, string companyName, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildLedgerDetailsExportRequestXml(companyName);
        return SendXmlAsync(host, port, xml, ExportTimeout, ct);
    }

    public Task<string> ExportLedgerStatutoryAsync(string host, int port, string companyName, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildLedgerStatutoryExportRequestXml(companyName);
        return SendXmlAsync(host, port, xml, ExportTimeout, ct);
    }

    public Task<string> ExportLedgerGstRateAsync(string host, int port, string companyName, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildLedgerGstRateExportRequestXml(companyName);
        return SendXmlAsync(host, port, xml, ExportTimeout, ct);
    }

    /// <summary>
    /// The date range is passed through unchanged to the request builder, and the longer 180-second
    /// timeout applies.
    /// </summary>
    public Task<string> ExportVouchersAsync(string host, int port, string companyName, string dateFrom, string dateTo, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildVoucherExportRequestXml(companyName, dateFrom, dateTo);
        return SendXmlAsync(host, port, xml, VoucherExportTimeout, ct);
    }

    public Task<string> ExportLedgerBalancesAsync(string host, int port, string companyName, string asOfDate, CancellationToken ct = default)
    {
        // Uses the 45-second ExportTimeout, unlike the range-based voucher exports.
        var xml = XMLProcessor.BuildLedgerBalancesExportRequestXml(companyName, asOfDate);
        return SendXmlAsync(host, port, xml, ExportTimeout, ct);
    }

    /// <summary>
    /// Vouchers as a batch Collection, using the voucher export timeout.
    /// </summary>
    public Task<string> ExportVoucherCollectionAsync(string host, int port, string companyName, string dateFrom, string dateTo, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildVoucherCollectionExportRequestXml(companyName, dateFrom, dateTo);
        return SendXmlAsync(host, port, xml, VoucherExportTimeout, ct);
    }

    /// <summary>
    /// The Day Book for a date range, using the voucher export timeout.
    /// </summary>
    public Task<string> ExportDayBookAsync(string host, int port, string companyName, string dateFrom, string dateTo, CancellationToken ct = default)
    {
        var xml = XMLProcessor.BuildDayBookExportRequestXml(companyName, dateFrom, dateTo);
        return SendXmlAsync(host, port, xml, VoucherExportTimeout, ct);
    }

    /// <summary>
    /// Ledger balances as on a date, for the given period start.
    /// </summary>
    public Task<string> ExportLedgerBalancesAsOnAsync(string host, int port, string companyName, string fromDate, string asOfDate, CancellationToken ct = default)
    {
        // Sends both the period start and the as-on date, still under the 45-second ExportTimeout.
        var xml = XMLProcessor.BuildLedgerBalancesAsOnRequestXml(companyName, fromDate, asOfDate);
        return SendXmlAsync(host, port, xml, ExportTimeout, ct);
    }

    /// <summary>
    /// The single choke point for ALL communication with Tally — both
    /// export responses and import responses come back through here.
    /// </summary>
    private async Task<string> PostAsync(string host, int port, string body, CancellationToken ct)
    {
        // The body is rebuilt each call, so callers may pass XML with or without a prolog.
        var url = BaseUrl(host, port);
        // See XMLProcessor.StripXmlDeclaration: the request is sent without
        // an XML prolog.
        body = XMLProcessor.StripXmlDeclaration(body);
        // The content is disposed after the call, so each request builds fresh content.
        using var content = new StringContent(body, Encoding.UTF8, "text/xml");

        // An HttpRequestException here is almost always Tally itself being
        // unreachable (closed/restarting/firewalled).
        HttpResponseMessage response;
        try
        {
            // The token here is the linked one, so the per-call timeout surfaces as
            // OperationCanceledException rather than HttpRequestException.
            response = await _http.PostAsync(url, content, ct);
        }
        catch (HttpRequestException ex)
        {
            // The original exception is kept as the inner exception, and the message names the
            // port that was tried.
            throw new TallyConnectorException(
                $"Couldn't reach Tally — make sure TallyPrime/Tally.ERP9 is open on this computer, the right company is loaded, and its HTTP/ODBC server is enabled (F12 > Advanced Configuration > " +
                $"'Enable ODBC/HTTP Server?' = Yes) on port {port}.", ex);
        }

        // Disposing the response releases its connection whether the status check throws or the
        // body is read.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Only the numeric status code is reported; the response body is not read on
                // failure.
                throw new TallyConnectorException($"Tally responded with an error (HTTP {(int)response.StatusCode}).");
            }

            // Read as raw bytes and decode manually — do NOT trust the charset
            // in Tally's Content-Type header.
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            // Latin-1 decoding, not UTF-8: Latin-1 is total (never errors)
            // and maps every byte to a char; SanitizeXml cleans up the rest.
            return XMLProcessor.SanitizeXml(Encoding.Latin1.GetString(bytes));
        }
    }

    /// <summary>
    /// Detection gets the shortest limit so a missing Tally is reported quickly.
    /// </summary>
    private static readonly TimeSpan DetectTimeout = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Default for master-data exports such as groups, ledgers and stock items.
    /// </summary>
    private static readonly TimeSpan ExportTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Default for SendXmlAsync when the caller gives no timeout.
    /// </summary>
    private static readonly TimeSpan ImportTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Longest limit, used for voucher and Day Book exports over a date range.
    /// </summary>
    private static readonly TimeSpan VoucherExportTimeout = TimeSpan.FromSeconds(180);
}

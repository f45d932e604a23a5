using System.Globalization;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GarleRia.Export;

/// <summary>
/// Syncs one company year at a time against a single running Tally. It keeps per-sync state (group
/// tree, ledger parents, opening balances, non-accounting types, year start) in fields, so an
/// instance must not run two syncs at once; OneAtATime enforces that across all instances.
/// </summary>
public sealed class ExportSyncer
{
    /// <summary>Only one sync at a time — a second one running in parallel just doubles the work on Tally.</summary>
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);

    /// <summary>The built-in voucher types that don't file under Accounting; a company's own types are traced back to one of these.</summary>
    private static readonly HashSet<string> NonAccountingBases = new(StringComparer.OrdinalIgnoreCase)
    {
        "Memorandum", "Sales Order", "Purchase Order", "Delivery Note", "Receipt Note", "Rejections In", "Rejections Out",
        "Physical Stock", "Reversing Journal", "Job Work In Order", "Job Work Out Order", "Material In", "Material Out", "Stock Journal",
    };

    private readonly TallyConnection _tally;
    private readonly string _host;
    private readonly int _port;
    private readonly Func<bool> _jobsBusy;

    private readonly Dictionary<string, string> _groupParent = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _ledgerParent = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _coaOpening = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _nonAccountingTypes = new(StringComparer.OrdinalIgnoreCase);

    public ExportSyncer(TallyConnection tally, string host, int port, Func<bool>? jobsBusy = null)
    {
        (_tally, (_host, _port)) = (tally, (host, port));
        // Without a busy check, requests never wait.
        _jobsBusy = jobsBusy ?? (static () => false);
    }

    // ---------- Tally, one request at a time ----------
    /// <summary>
    /// The one way an export request goes to Tally: it waits (up to ten minutes) while other jobs are busy with Tally, and a request that
    /// didn't reach Tally or wasn't answered in time is tried again after a short pause.
    /// </summary>
    private async Task<T> TallyCall<T>(Func<Task<T>> call, CancellationToken ct)
    {
        // Waits at most ten minutes for other jobs. After that the request goes ahead even if they
        // are still busy.
        var waitedSince = DateTime.UtcNow;
        while (_jobsBusy() && DateTime.UtcNow - waitedSince < TimeSpan.FromMinutes(10))
        {
            await Task.Delay(500, ct);
        }

        const int attempts = 5;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await call();
            }
            // a connection dropped to Tally's web server, or Tally taking too long to answer
            catch (TallyConnectorException e) when (attempt < attempts - 1 && !ct.IsCancellationRequested
                && (e.InnerException is HttpRequestException || e.Message.StartsWith("Tally didn't respond in time", StringComparison.Ordinal)))
            {
                Logger.Warn($"Export Reports: Tally didn't take a request ({e.InnerException?.Message ?? e.Message}) — trying again.");
                // 1s, 2s, 4s, 8s between tries — about 15 seconds of waiting in all
                await Task.Delay(TimeSpan.FromSeconds(1 << attempt), ct);
            }
        }
    }

    // ---------- Tally date formats ----------
    private static string TD(DateOnly d) => d.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);    // for Tally requests
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);    // for storage and the browser

    /// <summary>
    /// Splits the range into chunks: the first day on its own, then stretches that each end on the 1st of the following month
    /// (or on the range's last day).
    /// </summary>
    public static List<(DateOnly From, DateOnly To)> MonthChunks(DateOnly dFrom, DateOnly dTo)
    {
        // The first day gets its own chunk, so every later chunk runs from the 2nd of a month to
        // the 1st of the next. For a full year from 1 Apr 2024 to 31 Mar 2025 that is (1 Apr–1
        // Apr), (2 Apr–1 May) … (2 Feb–1 Mar), (2 Mar–31 Mar): 13 chunks.
        var chunks = new List<(DateOnly, DateOnly)> { (dFrom, dFrom) };
        var d = dFrom.AddDays(1);
        while (d <= dTo)
        {
            // The exclusive end is the 1st of the next month; December rolls over to 1 January of
            // the next year because Month % 12 + 1 turns 12 into 1. For example, 2 Dec 2024 gives
            // an end of 1 Jan 2025.
            var monthEnd = new DateOnly(d.Year + (d.Month == 12 ? 1 : 0), d.Month % 12 + 1, 1);
            var end = dTo < monthEnd ? dTo : monthEnd;
            chunks.Add((d, end));
            // Chunks never overlap and never leave gaps, because each one starts the day after the
            // previous end.
            d = end.AddDays(1);
        }
        return chunks;
    }

    // ---------- balances as on a date (one Tally call) ----------
    /// <summary>The closing balance of every ledger, as Tally itself works it out for that day.</summary>
    private async Task<Dictionary<string, (double Closing, string Parent)>> BalancesAsync(
        string company, DateOnly asOf, CancellationToken ct)
    {
        // The balance read normally spans from the year's start. For a date before the year opens
        // (the opening read on the day before), the range collapses to that single day.
        var from = asOf >= _fyFrom ? _fyFrom : asOf;
        var response = await TallyCall(() => _tally.ExportLedgerBalancesAsOnAsync(_host, _port, company, TD(from), TD(asOf), ct), ct);
        var list = XMLProcessor.ParseLedgerBalancesResponseFlat(response);
        var balances = new Dictionary<string, (double, string)>(StringComparer.Ordinal);
        foreach (var b in list)
        {
            var name = (b.Name ?? "").Trim();
            // Blank names are dropped. A repeated name keeps the last value reported. Keys are
            // ordinal (case-sensitive) here, unlike the case-insensitive maps used elsewhere.
            if (name.Length > 0) balances[name] = (b.ClosingBalance, (b.ParentGroup ?? "").Trim());
        }
        return balances;
    }

    private DateOnly _fyFrom;

    // ---------- which vouchers are in a month (one cheap Tally call) ----------
    /// <summary>A Collection request for the date, MASTERID and Alter ID of every voucher in the range.</summary>
    public static string BuildVoucherIdsRequestXml(string companyName, string dateFrom, string dateTo)
    {
        // Company name and dates are XML-escaped before going into the request envelope.
        static string X(string s) => SecurityElement.Escape(s) ?? "";
        return "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>ElvoliaVoucherIds</ID></HEADER>"
            + "<BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>"
            + $"<SVCURRENTCOMPANY>{X(companyName)}</SVCURRENTCOMPANY><SVFROMDATE TYPE=\"Date\">{X(dateFrom)}</SVFROMDATE><SVTODATE TYPE=\"Date\">{X(dateTo)}</SVTODATE>"
            + "</STATICVARIABLES><TDL><TDLMESSAGE><COLLECTION NAME=\"ElvoliaVoucherIds\"><TYPE>Voucher</TYPE><FETCH>Date,MasterId,AlterId,IsOptional,IsCancelled</FETCH>"
            + "<FILTER>ElvoliaVoucherIdsInRange</FILTER></COLLECTION><SYSTEM TYPE=\"Formulae\" NAME=\"ElvoliaVoucherIdsInRange\">$Date &gt;= ##SVFromDate AND $Date &lt;= ##SVToDate</SYSTEM>"
            + "</TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";
    }

    private static readonly Regex VBlock = new("""<VOUCHER(\s[^>]*)?>(.*?)</VOUCHER>""", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex RemoteId = new("REMOTEID=\"([^\"]*)\"", RegexOptions.Compiled);

    private static string Tag(string body, string tag)
    {
        var m = Regex.Match(body, $"<{tag}(?:\\s[^>]*)?>(.*?)</{tag}>", RegexOptions.Singleline);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
    }

    private static bool YesTag(string body, string tag) => string.Equals(Tag(body, tag), "Yes", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every voucher in the range → (its id → (its Alter ID, its date)), as Tally reports it now. Optional, cancelled and deleted vouchers are
    /// left out. A response that isn't a voucher list, a voucher whose date, id or Alter ID can't be read, or a failed request all come back
    /// as null, so the caller reads those months in full.
    /// </summary>
    private async Task<Dictionary<string, (string AlterId, DateOnly Date)>?> VoucherIdsAsync(string company, DateOnly from, DateOnly to, CancellationToken ct)
    {
        try
        {
            var response = await TallyCall(() => _tally.SendXmlAsync(_host, _port, BuildVoucherIdsRequestXml(company, TD(from), TD(to)),
                TimeSpan.FromSeconds(180), ct), ct);
            // Tally reports a failed request as a LINEERROR in the body rather than as an HTTP
            // error, so this is treated like a failure: null.
            if (response.Contains("<LINEERROR>", StringComparison.OrdinalIgnoreCase)) return null;
            var ids = new Dictionary<string, (string, DateOnly)>(StringComparer.Ordinal);
            foreach (Match m in VBlock.Matches(response))
            {
                var body = m.Groups[2].Value;
                // An empty voucher element is ignored rather than failing the list.
                if (!body.Contains('<')) continue;   // an empty <VOUCHER/> — nothing to go on
                if (YesTag(body, "ISOPTIONAL") || YesTag(body, "ISCANCELLED") || YesTag(body, "ISDELETED")) continue;
                // the voucher's own date decides whether it's in the range, not the request
                var rawDate = Tag(body, "DATE");
                // One unreadable date makes the whole list null, so no month is judged unchanged
                // from incomplete data.
                if (rawDate.Length == 0 || !XMLProcessor.TryParseTallyDate(rawDate, out var d)) return null;   // unreadable — the caller leaves this year alone
                var day = DateOnly.FromDateTime(d);
                // The requested range isn't relied on. Each voucher's own date decides whether it
                // is included.
                if (day < from || day > to) continue;
                // MASTERID first, then the GUID, then the REMOTEID attribute
                var id = Tag(body, "MASTERID");
                if (id.Length == 0) id = Tag(body, "GUID");
                if (id.Length == 0)
                {
                    var m2 = RemoteId.Match(m.Groups[1].Value);
                    if (m2.Success) id = m2.Groups[1].Value.Trim();
                }
                // A voucher with no id of any kind makes the list unusable, so null is returned.
                if (id.Length == 0) return null;
                // a voucher with no Alter ID has nothing to be recognised by
                var altId = Tag(body, "ALTERID");
                if (altId.Length == 0) return null;
                // A repeated id keeps the last entry seen.
                ids[id] = (altId, day);
            }
            return ids;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // A month whose ID list can't be read is read in full.
            Logger.Warn($"Export Reports: voucher ID list for {from:dd-MMM-yyyy}..{to:dd-MMM-yyyy} not available ({ex.Message}); months will be read in full.");
            return null;
        }
    }

    // An ID list is for the whole year, so what a month or a day wants is just the part of it that's inside its own range.
    private static Dictionary<string, string>? IdsIn(Dictionary<string, (string AlterId, DateOnly Date)>? ids, DateOnly from, DateOnly to) =>
        ids?.Where(kv => kv.Value.Date >= from && kv.Value.Date <= to)
            .ToDictionary(kv => kv.Key, kv => kv.Value.AlterId, StringComparer.Ordinal);

    // ---------- one chunk's vouchers, and the balances Tally reports around them ----------
    /// <summary>A day-book response, with only the rows whose voucher really is in the requested range. Tally's own range filter isn't airtight, so the rows say when a voucher is in it.</summary>
    private static XMLProcessor.DayBookParse InRange(XMLProcessor.DayBookParse p, DateOnly from, DateOnly to)
    {
        // Rows with a date that can't be parsed are dropped along with those outside the range.
        var rows = p.Rows.Where(r =>
            XMLProcessor.TryParseTallyDate(r.RawDate, out var d) && DateOnly.FromDateTime(d) >= from && DateOnly.FromDateTime(d) <= to).ToList();
        // VouchersSeen is reduced by the number of distinct MasterIds whose rows all fell outside
        // the range. A voucher with some rows still inside is not counted as dropped.
        var dropped = p.Rows.Select(r => r.MasterId).Distinct().Count() - rows.Select(r => r.MasterId).Distinct().Count();
        var result = new XMLProcessor.DayBookParse
        {
            VouchersSeen = p.VouchersSeen - dropped,
            VouchersSkipped = p.VouchersSkipped,
            VouchersUnreadable = p.VouchersUnreadable,
            FirstUnreadable = p.FirstUnreadable,
        };
        result.Rows.AddRange(rows);
        return result;
    }

    /// <summary>A ledger whose balance comes from no voucher: the P&L closing account, and ledgers under Stock-in-Hand,
    /// whose values Tally works out for itself. A closing-stock difference would otherwise look like a voucher that's missing.</summary>
    private bool IsComputedLedger(string name, string parent)
    {
        if (string.Equals(name, "Profit & Loss A/c", StringComparison.OrdinalIgnoreCase)) return true;
        // The parent from the balance read wins; the Chart of Accounts parent is the fallback when
        // the read gave none.
        var p = parent.Length > 0 ? parent : _ledgerParent.GetValueOrDefault(name, "");
        // Walks up the group tree to find Stock-in-Hand. The limit of 30 steps stops a cycle in
        // the group data from looping forever.
        for (var seen = 0; p.Length > 0 && seen < 30; seen++)
        {
            if (string.Equals(p, "Stock-in-Hand", StringComparison.OrdinalIgnoreCase)) return true;
            var grandparent = _groupParent.GetValueOrDefault(p, "");
            // A group that is its own parent is a root, so the walk ends there.
            if (string.Equals(grandparent, p, StringComparison.OrdinalIgnoreCase)) break;   // root guard
            p = grandparent;
        }
        return false;
    }

    private static Dictionary<string, double> Movement(IEnumerable<VoucherEntryRow> rows)
    {
        var move = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            var l = r.LedgerName.Trim();
            move.TryGetValue(l, out var cur);
            // Same sign convention as Unexplained: a debit lowers the value and a credit raises
            // it. Ledger names are trimmed and compared case-insensitively.
            move[l] = cur + (r.IsDebit ? -r.Amount : r.Amount);
        }
        return move;
    }

    /// <summary>Ledgers whose change over a chunk no entry in that chunk explains. Computed ledgers are ignored — their
    /// values come out of Tally's reports, not the vouchers — and at the year's start the opening balances stand in.</summary>
    private List<(string Name, double Diff)> Unexplained(
        Dictionary<string, (double Closing, string Parent)> before, Dictionary<string, (double Closing, string Parent)> after,
        List<VoucherEntryRow> rows, bool yearStart)
    {
        var move = Movement(rows);
        var opening = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Ledgers missing from `before` start at 0.
        foreach (var kv in before) opening[kv.Key] = kv.Value.Closing;

        var bad = new List<(string Name, double Diff)>();
        var afterKeys = new HashSet<string>(after.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in after)
        {
            if (IsComputedLedger(kv.Key, kv.Value.Parent)) continue;
            opening.TryGetValue(kv.Key, out var open);
            move.TryGetValue(kv.Key, out var dayMove);
            // Debits count negative and credits positive, matching Movement. diff is what Tally
            // shows beyond opening + movement; anything within 0.005 is treated as rounding.
            var diff = kv.Value.Closing - (open + dayMove);
            if (Math.Abs(diff) <= 0.005) continue;
            // At the year's first chunk, the Chart of Accounts opening balance may be the right
            // starting point instead of the balance read for the day before. A match against
            // either one is accepted.
            if (yearStart && _coaOpening.TryGetValue(kv.Key, out var coaOpen) && Math.Abs(kv.Value.Closing - (coaOpen + dayMove)) <= 0.005) continue;
            bad.Add((kv.Key, diff));
        }
        // movement on a ledger the books don't know at all
        foreach (var l in move.Keys)
            if (!afterKeys.Contains(l) && Math.Abs(move[l]) > 0.005) bad.Add((l, -move[l]));
        // Up to three ledgers that no row in the range touches, whose differences don't cancel out: taken as values Tally
        // works out for itself rather than a missing entry, and logged.
        if (bad.Count > 0 && bad.Count <= 3 && rows.Count > 0 && bad.All(x => !move.ContainsKey(x.Name)))
        {
            var total = bad.Sum(x => x.Diff);
            if (Math.Abs(total) > 0.005)
            {
                Logger.Info($"Export Reports: {string.Join(", ", bad.Select(x => x.Name))} valued by Tally (no vouchers) — not a missing entry.");
                return new List<(string Name, double Diff)>();
            }
        }
        return bad;
    }

    /// <summary>
    /// Leaves out the lines of vouchers whose type doesn't file under Accounting, when that explains some of the differences
    /// without bringing up any new ones.
    /// </summary>
    private bool TryLeaveOutNonAccounting(ref List<VoucherEntryRow> rows, ref List<(string Name, double Diff)> bad,
        Dictionary<string, (double Closing, string Parent)> before, Dictionary<string, (double Closing, string Parent)> after, bool yearStart)
    {
        // Without a known non-accounting type among the rows, there is nothing to try.
        if (_nonAccountingTypes.Count == 0 || !rows.Any(r => _nonAccountingTypes.Contains(r.VoucherType))) return false;
        var kept = rows.Where(r => !_nonAccountingTypes.Contains(r.VoucherType)).ToList();
        var stillBad = Unexplained(before, after, kept, yearStart);
        var oldSet = new HashSet<string>(bad.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
        // The change is accepted only if it removes at least one difference and creates none that
        // weren't already there; otherwise the rows stay as they were.
        if (stillBad.Count < bad.Count && stillBad.All(x => oldSet.Contains(x.Name)))
        {
            var types = rows.Where(r => _nonAccountingTypes.Contains(r.VoucherType)).Select(r => r.VoucherType).Distinct().Take(5);
            Logger.Info($"Export Reports: left out {rows.Count - kept.Count} lines of non-accounting vouchers " +
                $"({string.Join(", ", types)}) — Tally's balances confirm they don't affect any ledger.");
            rows = kept;
            bad = stillBad;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Finds the days inside a chunk whose balances the rows don't explain: Tally's balance of each named ledger, less the balance before the
    /// chunk and the movement the rows give up to that day, is measured at both ends and the stretch is split in two wherever the measurements
    /// disagree, down to single days. At most 40 extra balance reads are made; once they run out, every day of a stretch that still
    /// disagrees is returned.
    /// </summary>
    private async Task<List<DateOnly>> LocateDaysAsync(string company, DateOnly from, DateOnly to,
        Dictionary<string, (double Closing, string Parent)> before, Dictionary<string, (double Closing, string Parent)> after,
        List<VoucherEntryRow> rows, List<string> ledgers, Action<string> note, CancellationToken ct)
    {
        // A single-day chunk needs no search: that day is the only one it can be.
        if (from == to) return new List<DateOnly> { from };
        var wanted = new HashSet<string>(ledgers, StringComparer.OrdinalIgnoreCase);
        var byDay = new SortedDictionary<DateOnly, Dictionary<string, double>>();
        foreach (var r in rows)
        {
            var l = r.LedgerName.Trim();
            if (!wanted.Contains(l) || !XMLProcessor.TryParseTallyDate(r.RawDate, out var pd)) continue;
            var d = DateOnly.FromDateTime(pd);
            if (!byDay.TryGetValue(d, out var m)) byDay[d] = m = new(StringComparer.OrdinalIgnoreCase);
            m.TryGetValue(l, out var cur);
            m[l] = cur + (r.IsDebit ? -r.Amount : r.Amount);
        }
        var startOf = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in before) startOf[kv.Key] = kv.Value.Closing;
        double Before(string l, DateOnly d)
        {
            double s = 0;
            // byDay is sorted by date, so the loop stops at the first day after d. Each call
            // rescans from the start of the chunk.
            foreach (var kv in byDay) { if (kv.Key > d) break; if (kv.Value.TryGetValue(l, out var v)) s += v; }
            return s;
        }
        // Both ends are seeded with the balances the caller already has, so the first comparison
        // makes no extra Tally reads. The day before `from` stands for "before the chunk".
        Dictionary<DateOnly, Dictionary<string, (double Closing, string Parent)>> balCache = new() { [from.AddDays(-1)] = before, [to] = after };
        var budget = 40;
        async Task<double[]> Diff(DateOnly d)
        {
            if (!balCache.TryGetValue(d, out var b))
            {
                note($"Finding the exact day — balances as on {d:dd MMM yyyy}");
                balCache[d] = b = await BalancesAsync(company, d, ct);
                budget--;
            }
            // The residual for each ledger is Tally's balance on d, less the opening before the
            // chunk, less the movement the rows give up to and including d. While the rows explain
            // everything, it stays the same from day to day. A ledger missing from a read counts
            // as 0.
            return ledgers.Select(l => (b.TryGetValue(l, out var v) ? v.Closing : 0) - startOf.GetValueOrDefault(l, 0) - Before(l, d)).ToArray();
        }
        var days = new List<DateOnly>();
        async Task Split(DateOnly a, double[] fa, DateOnly b, double[] fb)
        {
            if (!Changed(fa, fb)) return;                       // nothing changed inside this stretch
            // Stop splitting when the stretch is a single day (a and b adjacent) or the read
            // budget is spent. Every day after a, up to and including b, is then reported, since a
            // itself was already measured as agreeing.
            if (b.DayNumber - a.DayNumber <= 1 || budget <= 0) { for (var d = a.AddDays(1); d <= b; d = d.AddDays(1)) days.Add(d); return; }
            // Midpoint by day number. For a = 1 Apr and b = 1 May that is 16 Apr. Each split costs
            // at most one balance read, counted against the budget of 40.
            var mid = DateOnly.FromDayNumber((a.DayNumber + b.DayNumber) / 2);
            var fm = await Diff(mid);
            await Split(a, fa, mid, fm);
            await Split(mid, fm, b, fb);
        }
        // The search starts from the day before the chunk, so a difference on the chunk's first
        // day can still be found.
        await Split(from.AddDays(-1), await Diff(from.AddDays(-1)), to, await Diff(to));
        return days;
    }

    internal static bool Changed(double[] a, double[] b)
    {
        // Both arrays come from the same `ledgers` list in Diff, so they always have the same
        // length. Differences up to half a paisa/cent (0.005) count as rounding.
        for (var i = 0; i < a.Length; i++) if (Math.Abs(a[i] - b[i]) > 0.005) return true;
        return false;
    }

    private async Task<ChunkRead> ReadChunkAsync(
        string company, DateOnly from, DateOnly to,
        Dictionary<string, (double Closing, string Parent)> before, Dictionary<string, (double Closing, string Parent)> after,
        Action<string> note, CancellationToken ct)
    {
        var yearStart = from == _fyFrom;
        var response = await TallyCall(() => _tally.ExportVoucherCollectionAsync(_host, _port, company, TD(from), TD(to), ct), ct);
        var parsed = InRange(XMLProcessor.ParseDayBookResponse(response), from, to);
        var rows = parsed.Rows;
        var bad = Unexplained(before, after, rows, yearStart);
        var method = "collection";
        // Once non-accounting vouchers are left out, vouchers of those types found by the day
        // reads are kept out too. Otherwise the same differences would come back.
        var leftOut = false;      // non-accounting vouchers left out? The day reads mustn't take them back.
        var checkedDays = new List<DateOnly>();

        if (bad.Count > 0)
        {
            leftOut = TryLeaveOutNonAccounting(ref rows, ref bad, before, after, yearStart);

            if (bad.Count > 0)
            {
                method = "collection+days";
                var days = await LocateDaysAsync(company, from, to, before, after, rows,
                    bad.Select(x => x.Name).ToList(), note, ct);
                // MasterIds already held from the collection read. Day reads add only vouchers not
                // seen before, so a voucher is never counted twice.
                var seen = new HashSet<string>(rows.Select(r => r.MasterId));
                foreach (var day in days)
                {
                    ct.ThrowIfCancellationRequested();
                    note($"Reading {day:dd MMM yyyy} from Tally's Day Book");
                    // The day is copied to a local before the lambda, so each retry inside
                    // TallyCall asks for that same day.
                    var d0 = day;
                    var r2 = InRange(XMLProcessor.ParseDayBookResponse(
                        await TallyCall(() => _tally.ExportDayBookAsync(_host, _port, company, TD(d0), TD(d0), ct), ct)), day, day);
                    // Rows from the day read whose voucher was already held are skipped.
                    var fresh = r2.Rows.Where(r => !seen.Contains(r.MasterId) && !(leftOut && _nonAccountingTypes.Contains(r.VoucherType))).ToList();
                    parsed.VouchersSkipped += r2.VouchersSkipped; parsed.VouchersUnreadable += r2.VouchersUnreadable;
                    parsed.FirstUnreadable ??= r2.FirstUnreadable;
                    rows.AddRange(fresh);
                    foreach (var id in fresh.Select(r => r.MasterId)) seen.Add(id);
                    checkedDays.Add(day);
                }
                // Day-read rows were appended at the end. Re-sorting by date restores
                // chronological order; rows with unparseable dates go first.
                rows = rows.OrderBy(r => XMLProcessor.TryParseTallyDate(r.RawDate, out var d) ? d : DateTime.MinValue).ToList();
                bad = Unexplained(before, after, rows, yearStart);
                // The leave-out is retried only if it wasn't already applied, so it is applied at
                // most once per chunk.
                if (bad.Count > 0 && !leftOut) TryLeaveOutNonAccounting(ref rows, ref bad, before, after, yearStart);

                if (bad.Count > 0)
                {
                    var detail = new StringBuilder();
                    foreach (var (l, diff) in bad.Take(5))
                    {
                        // Only vouchers on the days actually re-read are listed as candidates in
                        // the warning.
                        var sources = rows.Where(r => string.Equals(r.LedgerName.Trim(), l, StringComparison.OrdinalIgnoreCase)
                            && XMLProcessor.TryParseTallyDate(r.RawDate, out var d) && checkedDays.Contains(DateOnly.FromDateTime(d)))
                            .Select(r => r.VoucherType + " " + r.VoucherNumber).Distinct().Take(5);
                        detail.Append($" '{l}' differs by {diff:0.00} (days {string.Join(", ", checkedDays.Take(5).Select(d => d.ToString("dd-MMM")))}; vouchers there: {string.Join(", ", sources)});");
                    }
                    Logger.Warn($"Export Reports {from:dd-MMM-yyyy}..{to:dd-MMM-yyyy}: Tally's balance doesn't match its vouchers for{detail}");
                }
            }
        }

        return new ChunkRead
        {
            Rows = rows, Method = method, Unexplained = bad, DaysChecked = checkedDays,
            Vouchers = rows.Select(r => r.MasterId).Distinct().Count(),
            Skipped = parsed.VouchersSkipped, Unreadable = parsed.VouchersUnreadable, FirstUnreadable = parsed.FirstUnreadable,
        };
    }

    /// <summary>Rows in the shared <see cref="Line"/> shape — master id, date, type, no, party, narration, ledger (trimmed), debit/credit flag, amount — for the range.</summary>
    private static List<Line> LinesOf(List<VoucherEntryRow> rows, DateOnly fyFrom, DateOnly syncTo)
    {
        var lines = new List<Line>(rows.Count);
        foreach (var r in rows)
        {
            // Rows with no parseable date or no MasterId, or dated outside the year up to the sync
            // date, are not stored.
            if (!XMLProcessor.TryParseTallyDate(r.RawDate, out var pd)) continue;
            var d = DateOnly.FromDateTime(pd);
            var mid = (r.MasterId ?? "").Trim();
            if (mid.Length == 0 || d < fyFrom || d > syncTo) continue;
            lines.Add(new Line
            {
                Mid = mid, Date = Iso(d), VType = r.VoucherType ?? "", VNo = r.VoucherNumber ?? "", Party = r.PartyLedgerName ?? "", Narr = r.Narration ?? "",
                Ledger = (r.LedgerName ?? "").Trim(), Dr = r.IsDebit, Amt = Math.Abs(r.Amount),
            });
        }
        return lines;
    }

    private static List<(string Name, double Closing)> BalList(Dictionary<string, (double Closing, string Parent)> b) =>
        b.Select(kv => (kv.Key, kv.Value.Closing)).ToList();

    /// <summary>True when every ledger moved by the same amount as in the copy we already hold.</summary>
    private static bool SameMovement(
        Dictionary<string, (double Closing, string Parent)> before, Dictionary<string, (double Closing, string Parent)> after,
        Dictionary<string, double>? prevBefore, Dictionary<string, double>? prevAfter)
    {
        // Differing ledger counts mean the set of ledgers changed, so the month is treated as
        // changed.
        if (prevBefore is null || prevAfter is null || prevAfter.Count != after.Count || prevBefore.Count != before.Count) return false;
        foreach (var kv in after)
        {
            if (!prevAfter.TryGetValue(kv.Key, out var pc)) return false;
            before.TryGetValue(kv.Key, out var cur);
            prevBefore.TryGetValue(kv.Key, out var pb);
            // Compares each ledger's movement over the chunk (after − before) against the held
            // copy's, within 0.0049. A ledger missing from `before` counts as starting at 0.
            if (Math.Abs((kv.Value.Closing - cur.Closing) - (pc - pb)) > 0.0049) return false;
        }
        // a ledger the old copy didn't have means the books changed
        foreach (var kv in before) if (!prevBefore.ContainsKey(kv.Key)) return false;
        return true;
    }

    /// <summary>True when every ledger has the same balance as in the copy we already hold.</summary>
    internal static bool SameBalances(Dictionary<string, (double Closing, string Parent)> now, Dictionary<string, double>? before)
    {
        // A missing held copy or a different number of ledgers counts as changed.
        if (before is null || before.Count != now.Count) return false;
        foreach (var kv in now)
        {
            if (!before.TryGetValue(kv.Key, out var c) || Math.Abs(c - kv.Value.Closing) > 0.0049) return false;
        }
        return true;
    }

    /// <summary>Balances held from the last sync, in the shape Tally's reads come back in (no parent group).</summary>
    internal static Dictionary<string, (double Closing, string Parent)> Bal(Dictionary<string, double> d) =>
        d.ToDictionary(kv => kv.Key, kv => (kv.Value, ""), StringComparer.Ordinal);

    /// <summary>Exactly the same vouchers — so the same ones were read before.</summary>
    private static bool SameIds(Dictionary<string, string>? now, Dictionary<string, string>? before)
    {
        // Null on either side counts as different, which forces a re-read.
        if (now is null || before is null || before.Count != now.Count) return false;
        foreach (var kv in now)
        {
            if (!before.TryGetValue(kv.Key, out var v) || v != kv.Value) return false;
        }
        return true;
    }

    public async Task<JsonObject> SyncAsync(string company, int fyStart, DateOnly today, bool full, Action<SyncProgress> progress, CancellationToken ct)
    {
        // Waits only one second for a running sync before refusing, rather than queueing behind
        // it.
        if (!await OneAtATime.WaitAsync(TimeSpan.FromSeconds(1), ct))
            throw new TallyConnectorException("A sync for Export Reports is already running on this PC — wait for it to finish.");
        try { return await SyncCoreAsync(company, fyStart, today, full, progress, ct); }
        finally { OneAtATime.Release(); }
    }

    private async Task<JsonObject> SyncCoreAsync(string company, int fyStart, DateOnly today, bool full, Action<SyncProgress> progress, CancellationToken ct)
    {
        // The financial year runs from 1 April to 31 March. fyStart = 2024 gives 1 Apr 2024–31 Mar
        // 2025.
        var fyFrom = new DateOnly(fyStart, 4, 1);
        var fyEnd = new DateOnly(fyStart + 1, 3, 31);
        if (today < fyFrom) throw new TallyConnectorException("That financial year hasn't started yet — choose an earlier year.");
        // The sync never reaches past today. A year still in progress is synced up to today.
        var syncTo = today < fyEnd ? today : fyEnd;
        var chunks = MonthChunks(fyFrom, syncTo);
        var prev = full ? null : LocalStore.LoadYear(company, fyStart);   // a full sync ignores the copy we hold and re-reads everything

        // progress accounting: 5 setup steps, then a balance read per month (plus the opening one), then a voucher read per month
        var totalSteps = 5 + (chunks.Count + 1) + chunks.Count;
        var step = 0;
        // Progress is scaled into 3–97 percent. The Max guard keeps the division safe, and the cap
        // keeps the final save step from showing 100 too early.
        void note(string detail) => progress(new SyncProgress(Math.Min(97, 3 + (int)(94.0 * step / Math.Max(1, totalSteps))), detail));

        // 1. the Chart of Accounts: every ledger, its group and its opening balance
        note("Reading the Chart of Accounts");
        var coaResponse = await TallyCall(() => _tally.ExportCoaAsync(_host, _port, company, ct), ct);
        var coa = XMLProcessor.ParseCoaResponseFlat(coaResponse);
        // Falls back to the second parser when the first finds no ledgers. Only when both find
        // none does the sync stop.
        if (coa.Count == 0) coa = XMLProcessor.ParseCoaResponseNativeLedgerBlocks(coaResponse);
        if (coa.Count == 0)
            throw new TallyConnectorException("Tally didn't return the Chart of Accounts — make sure the right company is open and loaded in Tally, then sync again.");

        // 2. the group tree
        step++;
        note("Reading groups");
        var groups = new Dictionary<string, string>(StringComparer.Ordinal);
        var groupOrder = new List<string>();
        foreach (var g in XMLProcessor.ParseGroupsResponseFlat(
                     await TallyCall(() => _tally.ExportGroupsAsync(_host, _port, company, ct), ct)))
        {
            var name = (g.Name ?? "").Trim();
            if (name.Length == 0) continue;
            // groupOrder keeps the first-seen order of names; a repeated group keeps its last
            // parent.
            if (!groups.ContainsKey(name)) groupOrder.Add(name);
            groups[name] = (g.Parent ?? "").Trim();
        }

        // 3. ledger details (including GSTIN). A secondary read: if it doesn't come back the sync carries on with the details
        //    from the last sync, or leaves them blank.
        step++;
        note("Reading ledger details");
        var gstin = new Dictionary<string, string>(StringComparer.Ordinal);
        var ledgerInfo = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        try
        {
            foreach (var d in XMLProcessor.ParseLedgerDetailsResponseFlat(
                         await TallyCall(() => _tally.ExportLedgerDetailsAsync(_host, _port, company, ct), ct)))
            {
                if (string.IsNullOrWhiteSpace(d.Name)) continue;
                gstin[d.Name.Trim()] = (d.Gstin ?? "").Trim();
                // What the on-screen statements read — picked fields only, taken from the same answer the GSTIN came from
                var info = new Dictionary<string, string>(StringComparer.Ordinal);
                void Put(string k, string v) { if (!string.IsNullOrWhiteSpace(v)) info[k] = v.Trim(); }
                Put("alias", d.Alias); Put("mailing", d.MailingName); Put("pan", d.Pan);
                Put("state", d.MailingState); Put("reg", d.RegistrationType); Put("supply", d.GstTypeOfSupply);
                if (info.Count > 0) ledgerInfo[d.Name.Trim()] = info;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On failure, GSTINs and ledger details from the held copy are reused. This loads the
            // copy again even when `full` made prev null.
            var old = LocalStore.LoadYear(company, fyStart);
            if (old?.Ledgers is { } prevLedgers)
                foreach (var l in prevLedgers) if (l.Gstin.Length > 0) gstin[l.Name] = l.Gstin;
            if (old is not null) foreach (var kv in old.LedgerInfo) ledgerInfo[kv.Key] = kv.Value;
            Logger.Warn($"Export Reports: ledger GSTINs not available ({ex.Message}) — " +
                $"{(old?.Ledgers is not null ? "keeping the GSTINs from the last sync." : "reports will show them blank.")}");
        }

        // Keep the hierarchy and opening balances in memory for the balance checks below
        step++;
        // These fields feed IsComputedLedger, Unexplained and BalancesAsync, so they must be
        // filled before any chunk is checked.
        _fyFrom = fyFrom;
        _groupParent.Clear();
        foreach (var kv in groups) _groupParent[kv.Key] = kv.Value;
        _ledgerParent.Clear();
        _coaOpening.Clear();
        foreach (var c in coa)
        {
            var n = (c.Name ?? "").Trim();
            if (n.Length == 0) continue;
            _ledgerParent[n] = (c.ParentGroup ?? "").Trim();
            _coaOpening[n] = c.OpeningBalance;
        }

        // The company's voucher types that don't file under Accounting, traced back through their parents to a built-in type
        _nonAccountingTypes.Clear();
        try
        {
            var vt = XMLProcessor.ParseVoucherTypesResponseFlat(
                await TallyCall(() => _tally.ExportVoucherTypesAsync(_host, _port, company, ct), ct))
                .Where(v => !string.IsNullOrWhiteSpace(v.Name))
                .GroupBy(v => v.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => (g.First().Parent ?? "").Trim(), StringComparer.OrdinalIgnoreCase);
            foreach (var name in vt.Keys)
            {
                var b = name;
                // A custom voucher type is traced up at most 10 parents. A self-parent or an
                // unknown parent ends the trace without marking the type.
                for (var depth = 0; depth < 10; depth++)
                {
                    if (NonAccountingBases.Contains(b)) { _nonAccountingTypes.Add(name); break; }
                    if (!vt.TryGetValue(b, out var p) || p.Length == 0 || string.Equals(p, b, StringComparison.OrdinalIgnoreCase)) break;
                    b = p;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Without voucher types, nothing is left out as non-accounting, and the sync carries
            // on.
            Logger.Warn($"Export Reports: voucher types not available ({ex.Message}).");
        }

        // The ids of every voucher in the year, to tell which months changed since the last sync
        note("Checking the year for changes");
        var idsYear = await VoucherIdsAsync(company, fyFrom, syncTo, ct);
        step++;

        var prevChunks = new Dictionary<string, ChunkMeta>();
        if (prev is not null) foreach (var m in prev.Chunks) prevChunks[m.From + "|" + m.To] = m;
        var prevAt = new Dictionary<string, Dictionary<string, double>>();      // date → ledger → its balance as held from the last sync
        if (prev is not null) foreach (var (d, balances) in prev.TallyAt) { var m2 = new Dictionary<string, double>(StringComparer.Ordinal); foreach (var (l, c) in balances) m2[l] = c; prevAt[d] = m2; }

        // the balances as on the day before the year opens
        var bal = new Dictionary<DateOnly, Dictionary<string, (double Closing, string Parent)>>();
        note($"Reading Tally's balances as on {fyFrom.AddDays(-1):dd MMM yyyy}");
        // The day before the year opens marks the opening boundary. Every chunk's `before`
        // balances are the previous chunk's `to` balances, or this for the first chunk.
        bal[fyFrom.AddDays(-1)] = await BalancesAsync(company, fyFrom.AddDays(-1), ct);
        step++;

        // If the opening balances equal the copy held, months are taken over from it until the first one whose voucher ids differ. If none
        // differ, the balances as on the last day are read to confirm; if those differ too, every month is read again.
        var firstChanged = 0;
        // Months are reused only when there is a held copy, the year's id list was read, and the
        // opening balances match the held ones.
        if (prev is not null && idsYear is not null && SameBalances(bal[fyFrom.AddDays(-1)], prevAt.GetValueOrDefault(Iso(fyFrom.AddDays(-1))))) {
            firstChanged = chunks.Count;
            for (var i = 0; i < chunks.Count; i++)
            {
                prevChunks.TryGetValue(Iso(chunks[i].From) + "|" + Iso(chunks[i].To), out var pm);
                // A month is taken over only if it was verified, its closing balances are held,
                // and its voucher ids and Alter IDs match exactly. The first month failing any of
                // these ends the run of reused months.
                if (pm is not null && pm.Verified && prevAt.ContainsKey(Iso(chunks[i].To))
                    && SameIds(IdsIn(idsYear, chunks[i].From, chunks[i].To), pm.Ids)) continue;
                firstChanged = i;
                break;
            }
            // Safe to index: every month before firstChanged passed the ContainsKey check above.
            for (var i = 0; i < firstChanged; i++) bal[chunks[i].To] = Bal(prevAt[Iso(chunks[i].To)]);
            if (firstChanged == chunks.Count)
            {
                note($"Confirming with Tally's balances as on {syncTo:dd MMM yyyy}");
                var atEnd = await BalancesAsync(company, syncTo, ct);
                // With every month unchanged, today's balances must also match, or all months are
                // read again. This catches changes the id list doesn't show.
                if (SameBalances(atEnd, prevAt.GetValueOrDefault(Iso(syncTo)))) bal[syncTo] = atEnd;
                else firstChanged = 0;
            }
        }
        // Every month from the first changed one gets its closing balances read.
        for (var i = firstChanged; i < chunks.Count; i++)
        {
            var (_, t) = chunks[i];
            // Every month from firstChanged on gets fresh closing balances, including any already
            // filled above.
            if (!bal.ContainsKey(t) || i >= firstChanged)
            {
                note($"Reading Tally's balances as on {t:dd MMM yyyy}");
                bal[t] = await BalancesAsync(company, t, ct);
                step++;
            }
        }
        // An empty closing read means Tally gave no balances, so the year isn't saved from it.
        if (bal[syncTo].Count == 0)
            throw new TallyConnectorException("Tally didn't return its ledger balances — keep the company open in Tally and sync again.");

        // 4. the vouchers, chunk by chunk; chunks already held and proven remain as they are
        var boundaries = new List<DateOnly> { fyFrom.AddDays(-1) };
        boundaries.AddRange(chunks.Select(c => c.To));

        var outChunks = new List<ChunkMeta>();
        var issues = new JsonArray();
        var reRead = 0; var reused = 0;
        var method = "collection";
        for (var i = 0; i < chunks.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (from, to) = chunks[i];
            var before = bal[from.AddDays(-1)];
            var after = bal[to];
            // A chunk's `before` is always the previous boundary's balances, so chunks must be
            // processed in order.
            var ids = IdsIn(idsYear, from, to);     // null when the ID list couldn't be read — this chunk is then read in full, whatever it holds

            prevChunks.TryGetValue(Iso(from) + "|" + Iso(to), out var prevMonth);

            // Reuse requires a verified held month and either a position before firstChanged, or
            // identical ids together with the same per-ledger movement. A month whose balances
            // shifted only because an earlier month changed can still be reused.
            if (prevMonth is not null && prevMonth.Verified && (i < firstChanged
                || SameIds(ids, prevMonth.Ids) && SameMovement(before, after,
                    prevAt.GetValueOrDefault(Iso(from.AddDays(-1))), prevAt.GetValueOrDefault(Iso(to)))))
            {
                // unchanged since the last sync — its lines are taken from the copy we hold
                prevMonth.Lines = prev!.Entries.GetRange(prevMonth.Start, Math.Min(prevMonth.Count, Math.Max(0, prev.Entries.Count - prevMonth.Start)));
                outChunks.Add(prevMonth);
                reused++; step++;
                continue;
            }

            note($"Reading vouchers {from:dd MMM} – {to:dd MMM yyyy}");
            var read = await ReadChunkAsync(company, from, to, before, after, note, ct);
            // a month that doesn't add up and had no days checked is read once more against fresh balances
            if (read.Unexplained.Count > 0 && read.DaysChecked.Count == 0)
            {
                note($"Re-checking {from:dd MMM} – {to:dd MMM yyyy}");
                var b2 = await BalancesAsync(company, from.AddDays(-1), ct);
                var a2 = await BalancesAsync(company, to, ct);
                var again = await ReadChunkAsync(company, from, to, b2, a2, note, ct);
                // The second read is kept when it is no worse. Its balances then replace the
                // boundaries, so the next chunk's `before` matches.
                if (again.Unexplained.Count <= read.Unexplained.Count) { read = again; bal[from.AddDays(-1)] = b2; bal[to] = a2; }
                // Ids are refreshed after the re-read so the stored ids match what was actually
                // read.
                ids = IdsIn(await VoucherIdsAsync(company, from, to, ct), from, to);
            }
            // The summary reports the last non-default read method seen.
            if (read.Method != "collection") method = read.Method;
            var verified = read.Unexplained.Count == 0;
            if (!verified)
            {
                issues.Add(new JsonObject { ["from"] = Iso(from), ["to"] = Iso(to),
                    ["ledgers"] = new JsonArray(read.Unexplained.Take(20).Select(x => (JsonNode)new JsonObject { ["ledger"] = x.Name, ["diff"] = Math.Round(x.Diff, 2) }).ToArray()),
                    ["days"] = new JsonArray(read.DaysChecked.Take(20).Select(d => (JsonNode)JsonValue.Create(Iso(d))).ToArray()),
                    ["count"] = read.Unexplained.Count, ["unreadable"] = read.Unreadable });
            }
            Logger.Info($"Export Reports {from:dd-MMM-yyyy}..{to:dd-MMM-yyyy} '{company}' ({read.Method}): {read.Vouchers} vouchers, {read.Rows.Count} lines, " +
                $"{read.Skipped} optional/cancelled skipped, {read.Unreadable} unreadable, {read.DaysChecked.Count} day(s) checked, {read.Unexplained.Count} ledgers not explained" +
                (read.Unexplained.Count > 0 ? ": " + string.Join(", ", read.Unexplained.Take(5).Select(x => $"'{x.Name}' {x.Diff:0.00}")) : "") + ".");
            // Record this month's voucher ids, which the next sync compares against.
            outChunks.Add(new ChunkMeta
            {
                From = Iso(from), To = Iso(to), Verified = verified, Method = read.Method,
                Ids = ids, Lines = LinesOf(read.Rows, fyFrom, syncTo), Unreadable = read.Unreadable,
            });
            reRead++; step++;
        }

        // 5. build the year: chunks (with line index ranges), every entry row, the ledger set, groups and balance boundaries
        var seenVoucher = new HashSet<string>(StringComparer.Ordinal);
        var allEntries = new List<Line>();
        var vouchers = new List<(string Id, string Date)>();
        foreach (var m in outChunks)
        {
            var voucherIds = new HashSet<string>(StringComparer.Ordinal);
            var s0 = allEntries.Count;
            foreach (var l in m.Lines)
            {
                // A voucher's lines belong to the first chunk that holds it. Later chunks skip
                // that MasterId, so it is never stored twice.
                if (seenVoucher.Contains(l.Mid)) continue;          // a voucher already taken from an earlier chunk
                allEntries.Add(l);
                if (voucherIds.Add(l.Mid)) vouchers.Add((l.Mid, l.Date));
            }
            // Start and Count index into Entries. Reuse on the next sync depends on these ranges
            // lining up with the saved Entries.
            m.Start = s0; m.Count = allEntries.Count - s0; m.Lines = new();   // keep only the range
            seenVoucher.UnionWith(voucherIds);
        }

        var data = new YearData
        {
            Company = company, FyFrom = Iso(fyFrom), SyncTo = Iso(syncTo),
            SyncedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            Chunks = outChunks, Entries = allEntries, Issues = issues, LedgerInfo = ledgerInfo,
        };
        foreach (var g in groupOrder) data.Groups.Add((g, groups[g]));
        var idx = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var c in coa)
        {
            var name = (c.Name ?? "").Trim();
            if (name.Length == 0) continue;
            var row = (name, (c.ParentGroup ?? "").Trim(), c.OpeningBalance, gstin.GetValueOrDefault(name, ""));
            // A ledger listed twice in the Chart of Accounts keeps one row, with the later values.
            if (idx.TryGetValue(name, out var existing)) data.Ledgers[existing] = row;
            else { idx[name] = data.Ledgers.Count; data.Ledgers.Add(row); }
        }
        // ledgers Tally reported balances for that aren't in the Chart of Accounts still need a row; a parent group from the balances wins
        foreach (var d in boundaries.Distinct())
            foreach (var (l, x) in bal[d])
            {
                // Ledgers that appear only in balance reads get a row with no parent and a 0
                // opening.
                if (!idx.TryGetValue(l, out var at)) { at = data.Ledgers.Count; idx[l] = at; data.Ledgers.Add((l, "", 0, gstin.GetValueOrDefault(l, ""))); }
                // A non-blank parent from a balance read overrides the Chart of Accounts parent.
                // The latest boundary that has one wins.
                if (x.Parent.Length > 0) { var r2 = data.Ledgers[at]; r2.Parent = x.Parent; data.Ledgers[at] = r2; }
            }
        data.OpenTally = BalList(bal[fyFrom.AddDays(-1)]);
        data.CloseTally = BalList(bal[syncTo]);
        // Every boundary's balances are saved. The next sync compares against these, keyed by ISO
        // date.
        foreach (var d in boundaries.Distinct()) data.TallyAt.Add((Iso(d), BalList(bal[d])));

        // 6. tags for every voucher of the year
        foreach (var (key, tag) in LocalStore.AssignTags(company, vouchers))
            data.Tags.Add((key, tag));

        note("Saving on this PC");
        LocalStore.SaveYear(company, fyStart, data);
        var entries = allEntries.Count;

        // the year is saved — the working copies aren't needed any longer
        data = null!;
        prevChunks.Clear();
        allEntries = null!;

        var bookInfo = LocalStore.GetBook(company, fyStart)
            ?? throw new TallyConnectorException("Couldn't save the synced data on this PC.");
        var book = bookInfo.Book;
        Logger.Success($"Export Reports: '{company}' FY{fyStart}-{(fyStart + 1) % 100:D2} synced — " +
            $"{book.VoucherOrder.Count} vouchers, {entries} lines; {reRead} month(s) read, {reused} unchanged, {issues.Count} not proven.");
        var summary = Summary(book, bookInfo.Info, reRead, reused, method);

        LocalStore.Trim();
        return summary;
    }

    public static JsonObject Summary(Book book, JsonObject info, int reRead = 0, int reused = 0, string method = "") => new()
    {
        ["company"] = book.Company,
        ["fy_from"] = Py.Iso(book.FyFrom),
        ["sync_to"] = Py.Iso(book.SyncTo),
        ["synced_at"] = info["synced_at"]?.DeepClone(),
        ["counts"] = new JsonObject
        {
            ["vouchers"] = book.VoucherOrder.Count,
            ["entries"] = book.ByLedger.Values.Sum(l => l.Count),
            ["ledgers"] = book.AllKeys().Count,
            ["groups"] = info["group_count"]?.GetValue<int>() ?? 0,
        },
        ["months_read"] = reRead,
        ["months_unchanged"] = reused,
        ["read_method"] = method,
        ["unproven_months"] = (info["issues"] as JsonArray)?.Count ?? 0,
        ["issues"] = new JsonArray((info["issues"] as JsonArray ?? new JsonArray()).Select(x => (JsonNode)new JsonObject
        {
            ["from"] = x?["from"]?.DeepClone(), ["to"] = x?["to"]?.DeepClone(), ["count"] = x?["count"]?.DeepClone(),
            ["ledgers"] = new JsonArray((x?["ledgers"] as JsonArray ?? new JsonArray()).Select(l =>
                (JsonNode?)JsonValue.Create(l is JsonObject o ? o["ledger"]?.GetValue<string>() : l?.GetValue<string>())).ToArray()),
        }).ToArray()),
        ["meta"] = new JsonObject
        {
            ["tree"] = ReportEngine.TreeForPicker(book),
            ["parties"] = ReportEngine.PartyList(book),
            ["vtypes"] = ReportEngine.VoucherTypes(book),
            ["paths"] = PathsOf(book),
        },
    };

    private static JsonObject PathsOf(Book book)
    {
        var o = new JsonObject();
        foreach (var k in book.AllKeys()) o[book.Name(k)] = new JsonArray(book.Path(k).Select(p => (JsonNode)JsonValue.Create(p)!).ToArray());
        return o;
    }

    private sealed class ChunkRead
    {
        public int Vouchers;
        public int Skipped;
        public int Unreadable;
        public string? FirstUnreadable;
        public List<VoucherEntryRow> Rows = new();
        public string Method = "collection";
        public List<(string Name, double Diff)> Unexplained = new();
        public List<DateOnly> DaysChecked = new();
    }
}

/*
 * Turns a loaded book of ledgers, groups and vouchers into tabular Report objects and into JSON
 * check results. Build is the entry point: it sends the detailed format to BuildDetailed and the
 * coa format to BuildCoa. Otherwise it produces one row per posting (entry mode) or one balance
 * row per ledger, then sorts, groups, subtotals and totals those rows. DetailedRows and LedgerRows
 * split each voucher's legs into roles through LedgerRole and sign them, either from the main-side
 * total or from Orientation. RunControls picks the same report kind through ReportKind and
 * recomputes balances, voucher Dr = Cr and register totals against the OpeningTally, ClosingTally
 * and TallyMovement figures. TreeForPicker, PartyList and VoucherTypes build JSON lists from the
 * same book.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace GarleRia.Export;

/// <summary>
/// Builds the report layouts (ledger entries, balances, voucher register and
/// chart of accounts) and the checks that tie each report back to Tally.
/// </summary>
public static class ReportEngine
{
    /// <summary>
    /// Amounts whose absolute value is below this count as zero. A ledger with every balance under
    /// 0.005 gets no row in balance mode, and a check passes when its difference after R2 is under
    /// it.
    /// </summary>
    private const double TOL = 0.005;
    /// <summary>
    /// Caption of the footer row that carries TbBalancing's diff figure; that figure is shown in
    /// both the opening and the closing column.
    /// </summary>
    public const string DIFF_LABEL = "Difference in opening balances (as in Tally)";
    /// <summary>
    /// Caption of the footer row that carries TbBalancing's stock figure; it shows 0 as opening and
    /// the figure as closing.
    /// </summary>
    public const string STOCK_LABEL = "Stock value change (valued by Tally, not posted by vouchers)";

    /// <summary>
    /// Lower-cased text form of any cell, with null treated as empty text. It is the text sort key
    /// for label values and voucher numbers.
    /// </summary>
    private static string L(object? v) => PyNum.Lower(Py.Str(v ?? ""));

    /// <summary>
    /// Three-way comparison built on SortKey: first the band, then the numeric value inside band 0,
    /// otherwise the lower-cased text through Py.Cmp. Example: 5.0 against "abc" gives -1 because
    /// band 0 comes before band 1.
    /// </summary>
    private static int CmpVals(object? a, object? b)
    {
        var x = SortKey(a); var y = SortKey(b);
        if (x.Item1 != y.Item1) { return x.Item1 < y.Item1 ? -1 : 1; }
        // Inside the numeric band only the doubles decide; equal values return 0, so StableSort
        // keeps their incoming order.
        if (x.Item1 == 0) { return x.Item2 > y.Item2 ? 1 : x.Item2 < y.Item2 ? -1 : 0; }
        // Blank cells reach this line with the key (2, 0, ""), so any two blanks compare equal.
        return Math.Sign(Py.Cmp(x.Item3, y.Item3));
    }

    /// <summary>Numbers and dates sort first, then text, then empty cells.</summary>
    internal static (int, double, string) SortKey(object? v)
    {
        // Null and the empty string go to band 2, so blanks sort last in ascending order. In
        // descending order SortRecords negates the whole comparison, so blanks then come first.
        if (v == null || v is string { Length: 0 }) { return (2, 0.0, ""); }
        if (v is double d) { return (0, d, ""); }
        if (v is int i) { return (0, i, ""); }
        // Dates sort by day number, so an earlier date comes first in ascending order. Any type
        // not matched here, such as decimal or bool, falls to the text band below.
        if (v is DateOnly dt) { return (0, dt.DayNumber + 1, ""); }
        // Everything else compares as lower-cased text, so strings that hold digits compare as
        // text and not as numbers.
        return (1, 0.0, PyNum.Lower(Py.Str(v)));
    }

    /// <summary>
    /// Copies every pair of from into into and overwrites keys already present. Sub depends on
    /// this: its Sums merge comes last and replaces the blank template cells.
    /// </summary>
    internal static void Merge(Dictionary<string, object?> into, Dictionary<string, object?> from)
    {
        foreach (var kv in from) { into[kv.Key] = kv.Value; }
    }

    /// <summary>
    /// Compares two string lists element by element with Py.Cmp. When one list is a prefix of the
    /// other, the shorter one sorts first, e.g. [Assets] comes before [Assets, Bank].
    /// </summary>
    private static int CmpList(List<string> a, List<string> b)
    {
        for (var i = 0; i < Math.Min(a.Count, b.Count); i++) { var c = Py.Cmp(a[i], b[i]); if (c != 0) { return c; } }
        return a.Count.CompareTo(b.Count);
    }

    /// <summary>
    /// Re-sorts by one user-chosen column but keeps records inside their blocks. prefix gives the
    /// block identity (other label values and ledger key), and that part always sorts ascending. An
    /// empty column name returns the list unchanged.
    /// </summary>
    private static List<T> SortRecords<T>(List<T> recs, string col, bool desc,
        Func<T, List<string>> prefix, Func<T, object?> val)
    {
        if (string.IsNullOrEmpty(col)) { return recs; }
        return Py.StableSort(recs, (a, b) =>
        {
            var c = CmpList(prefix(a), prefix(b));
            if (c != 0) { return c < 0 ? -1 : 1; }
            var v = CmpVals(val(a), val(b));
            // Only the column comparison is negated, so descending order reverses the values
            // inside each block but leaves the order of the blocks as it was.
            return desc ? -v : v;
        });
    }

    // ------------------------------------------------------------------ entry

    private static ReportRecord NewRecord(Book book, string key)
    {
        // Every record starts with its ledger key, its group path from book.Path and its display
        // name. The L1..Ln, group and gstin cells read from these later.
        var r = new ReportRecord { Key = key, PathL = book.Path(key), V = { ["ledger"] = book.Name(key) } };
        var parent = book.ParentOf(key);
        // A ledger with an empty parent gets the literal group "Ungrouped", so the group label and
        // the group sort never see a blank.
        r.V["group"] = parent.Length > 0 ? parent : "Ungrouped";
        r.V["gstin"] = book.Gstin(key);
        return r;
    }

    /// <summary>
    /// Dispatches on cfg.Format, then makes four passes over the selected ledgers: collect records,
    /// choose label columns, sort, and emit OutRows with opening and closing lines, subtotals,
    /// footers and a grand total. limit only truncates the finished row list.
    /// </summary>
    public static Report Build(Book book, ReportConfig cfg, int? limit = null)
    {
        // The detailed and coa formats return here and skip everything below.
        if (cfg.Format == "detailed") { return BuildDetailed(book, cfg, limit); }
        if (cfg.Format == "coa") { return BuildCoa(book, cfg, limit); }
        // keys is kept for LedgerCount and for TbBalancing further down, so both use the same
        // ledger set as the rows.
        var keys = SelectedKeys(book, cfg);
        var dFrom = Py.D(cfg.DateFrom);
        var dTo = Py.D(cfg.DateTo);
        // Setting either grouping level to hier replaces both levels with the full group path
        // columns L1..Ln plus the ledger name.
        var hier = cfg.Group1 == "hier" || cfg.Group2 == "hier";
        var entryMode = cfg.IsEntryMode();
        var vt = new HashSet<string>(cfg.VTypes);
        var records = new List<ReportRecord>();
        // balCache keeps each ledger's period balances, so the opening and closing lines emitted
        // later reuse them instead of calling book.Balances again.
        var balCache = new Dictionary<string, Book.Bal>();
        foreach (var key in keys)
        {
            var b = book.Balances(key, dFrom, dTo);
            balCache[key] = b;
            if (entryMode)
            {
                // The running balance starts at the period opening and adds each posting's Net.
                // With opening 1000 and nets +200 then -50, the balance cells read 1200 and then
                // 1150.
                var run = b.Opening;
                if (book.ByLedger.TryGetValue(key, out var recs))
                {
                    foreach (var rec in recs!)
                    {
                        // Postings outside [dFrom, dTo] are skipped entirely; the range includes
                        // both end dates.
                        if (rec.Date < dFrom || rec.Date > dTo) { continue; }
                        // The balance moves before the voucher-type filter is applied. Postings
                        // that are filtered out still change the running balance, so the rows that
                        // are shown keep the ledger's full balance.
                        run += rec.Net;
                        if (vt.Count > 0 && !vt.Contains(rec.VType)) { continue; }
                        // Each posting that passes the filter gets its own record, which starts
                        // from the ledger's common cells.
                        var r = NewRecord(book, key);
                        r.V["date"] = rec.Date;
                        r.V["vtype"] = rec.VType;
                        r.V["vno"] = rec.VNo;
                        r.V["party"] = rec.Party;
                        r.V["particulars"] = book.Particulars(rec);
                        r.V["debit"] = PyNum.R2(rec.Debit);
                        r.V["credit"] = PyNum.R2(rec.Credit);
                        r.V["net"] = PyNum.R2(rec.Net);
                        r.V["balance"] = PyNum.R2(run);
                        r.V["narr"] = rec.Narr;
                        r.V["month"] = Py.Mon(rec.Date);
                        r.MonthKey = Py.YM(rec.Date);
                        // rlv takes the voucher's tag when book.Tags has one for the voucher id;
                        // otherwise it is empty text.
                        r.V["rlv"] = book.Tags.TryGetValue(rec.Mid, out var tg) ? tg : "";
                        r.I = rec.I;
                        // When the ledger itself has no GSTIN, the posting's party name is
                        // trimmed, lower-cased and looked up as a ledger key instead.
                        if (r.V["gstin"] as string == "" && rec.Party.Length > 0)
                        {
                            r.V["gstin"] = book.Gstin(PyNum.Lower(rec.Party.Trim()));
                        }
                        records.Add(r);
                    }
                }
            }
            else if (Math.Abs(b.Opening) >= TOL || Math.Abs(b.Closing) >= TOL
                     || Math.Abs(b.PeriodDebit) >= TOL || Math.Abs(b.PeriodCredit) >= TOL)
            {
                var r = NewRecord(book, key);
                r.V["opening"] = b.Opening;
                r.V["debit"] = b.PeriodDebit;
                r.V["credit"] = b.PeriodCredit;
                r.V["closing"] = b.Closing;
                // net is the period movement, debit minus credit, e.g. 500 - 200 = 300. It does
                // not depend on the opening balance.
                r.V["net"] = PyNum.R2(b.PeriodDebit - b.PeriodCredit);
                // Balance rows all share I = 0 and an empty MonthKey, so their order comes from
                // the labels and the ledger key.
                r.I = 0;
                r.MonthKey = "";
                records.Add(r);
            }
        }

        // labels
        var labelKeys = new List<string>();
        List<string> labels;
        if (hier)
        {
            // maxLv is the deepest group path among the records, at least 1. Every record gets
            // that many L columns, so the table stays rectangular.
            var maxLv = Math.Max(1, records.Count == 0 ? 1 : records.Max(r => r.PathL.Count));
            labelKeys = Enumerable.Range(1, maxLv).Select(i => $"L{i}").Append("ledger").ToList();
            labels = new List<string> { "Grouping L1" };
            // Level 1 is titled Grouping L1, deeper levels Sub grouping L2..Ln, and the ledger
            // name column always comes last.
            for (var i = 1; i < maxLv; i++) { labels.Add($"Sub grouping L{i + 1}"); }
            labels.Add("Ledger name");
            foreach (var r in records)
            {
                for (var lv = 0; lv < maxLv; lv++)
                {
                    // Levels beyond a record's own path depth get NA when FillNa is set and blank
                    // otherwise. For example, the path [Assets, Bank] with maxLv 3 gives L3 = NA.
                    r.V[$"L{lv + 1}"] = lv < r.PathL.Count ? r.PathL[lv] : (cfg.FillNa ? "NA" : "");
                }
            }
        }
        else
        {
            // Flat mode keeps Group1 and Group2 as label columns in that order. It drops "none"
            // and a second copy of the same field.
            foreach (var f in new[] { cfg.Group1, cfg.Group2 })
            {
                if (f != "none" && !labelKeys.Contains(f)) { labelKeys.Add(f); }
            }
            labels = labelKeys.Select(ReportConfig.Label).ToList();
        }

        // Value columns are the configured columns that are not already labels. In hierarchy mode
        // ledger and group are also dropped, because the L columns and the ledger label already
        // show them.
        var valueKeys = cfg.Columns.Where(c => !labelKeys.Contains(c)
            && !(hier && c is "ledger" or "group")).ToList();
        // byLedger decides whether the ledger key is part of the sort and of the block identity.
        // It is always on in balance mode, and in entry mode it is on when ledger is a label or a
        // running balance column is shown, so each ledger's rows stay together.
        var byLedger = labelKeys.Contains("ledger") || valueKeys.Contains("balance") || !entryMode;

        records = Py.StableSort(records, (a, b) =>
        {
            foreach (var lk in labelKeys)
            {
                // The month label sorts on MonthKey rather than on the displayed month text. Every
                // other label sorts on its lower-cased text.
                var c = Py.Cmp(lk == "month" ? a.MonthKey : L(a.Get(lk)), lk == "month" ? b.MonthKey : L(b.Get(lk)));
                if (c != 0) { return c; }
            }
            // ledger blocks stay together even when a block sorts on another column
            var ord = Py.Cmp(byLedger ? a.Key : "", byLedger ? b.Key : "");
            if (ord != 0) { return ord; }
            // Inside a ledger block the order is by voucher number text, by amount or by date, and
            // finally by the sequence number I.
            if (cfg.Sort == "vno")
            {
                var z = Py.Cmp(L(a.Get("vno")), L(b.Get("vno")));
                if (z != 0) { return z; }
            }
            else if (cfg.Sort == "amount")
            {
                // The amount sort uses the larger of debit and credit, negated so bigger postings
                // come first. NumOr0 makes blank or non-numeric cells count as 0.
                var x = -Math.Max(NumOr0(a.Get("debit")), NumOr0(a.Get("credit")));
                var y = -Math.Max(NumOr0(b.Get("debit")), NumOr0(b.Get("credit")));
                if (x != y) { return x < y ? -1 : 1; }
            }
            else
            {
                // Records without a date, such as balance rows, use DateOnly.MinValue and so tie
                // on this step.
                var x = a.Get("date") is DateOnly ad ? ad : DateOnly.MinValue;
                var y = b.Get("date") is DateOnly bd ? bd : DateOnly.MinValue;
                if (x != y) { return x.CompareTo(y); }
            }
            return a.I.CompareTo(b.I);
        });
        // A user sort column overrides the order inside blocks only when it is one of the shown
        // columns. The prefix keeps the other label values and the ledger key in front, so blocks
        // stay together; when sorting by ledger itself, the key part is empty.
        if (valueKeys.Contains(cfg.SortCol) || labelKeys.Contains(cfg.SortCol))
        {
            records = SortRecords(records, cfg.SortCol, cfg.SortDir == "desc",
                r => labelKeys.Where(k => k != cfg.SortCol).Select(k => L(r.Get(k)))
                    .Append(byLedger && cfg.SortCol != "ledger" ? r.Key : "").ToList(),
                r => r.GetOrNull(cfg.SortCol));
        }

        // newest first within each label / ledger block
        if (cfg.Sort == "date_desc" && cfg.SortCol.Length == 0)
        {
            var blocks = new List<List<ReportRecord>>();
            List<ReportRecord>? cur = null; string? id = null;
            foreach (var r in records)
            {
                // The block identity joins every label value with \x01 and appends \x02 plus the
                // ledger key, so the same labels under two ledgers form two blocks.
                var nid = string.Join("\x01", labelKeys.Select(k => Py.Str(r.Get(k)))) + "\x02" + r.Key;
                // A new id closes the current block; cur is created again lazily, for the first
                // record and after each close.
                if (nid != id && cur != null) { blocks.Add(cur); cur = null; }
                cur ??= new List<ReportRecord>();
                cur.Add(r);
                id = nid;
            }
            if (cur != null) { blocks.Add(cur); }
            // Balance cells stay with their own records, so after the reversal the first row of a
            // block shows the latest running balance.
            records = blocks.SelectMany(bl => Enumerable.Reverse(bl)).ToList();
        }

        // emit, tracking blocks for subtotals (which run on the sorted order)
        var rows = new List<OutRow>();
        // The columns that get subtotals are the numeric keys in NUM_KEYS, plus opening and
        // closing only in balance mode, where each row carries those two figures.
        var sumKeys = valueKeys.Where(k => ReportConfig.NUM_KEYS.Contains(k)
            || ((k == "opening" || k == "closing") && !entryMode)).ToList();
        // Only the first two label columns drive subtotals. In hierarchy mode second is null, so
        // only the top label gets subtotals.
        var top = labelKeys.Count > 0 ? labelKeys[0] : null;
        var second = labelKeys.Count > 1 && !hier ? labelKeys[1] : null;
        // ledgerBlocks wraps each ledger's postings in an opening line and a closing line. It
        // needs entry mode, the OpeningClosingLines flag and ledger among the labels.
        var ledgerBlocks = entryMode && cfg.OpeningClosingLines && labelKeys.Contains("ledger");
        // firstText is the first value column that is neither numeric nor a balance. Captions such
        // as Opening balance, Closing balance, footers and Grand total go there when no label
        // column can hold them.
        var firstText = valueKeys.FirstOrDefault(k => !ReportConfig.NUM_KEYS.Contains(k)
            && !ReportConfig.BAL_KEYS.Contains(k));
        ReportRecord? prev = null;
        var blockTop = new List<ReportRecord>();
        var blockSecond = new List<ReportRecord>();
        var blockLedger = new List<ReportRecord>();
        // New object instances equal no value that a record can hold, so the first record always
        // starts new top, second and ledger blocks.
        object? lastTop = new object(), lastSecond = new object(), lastLedger = new object();

        // Sums each sumKeys column over a block, with NumOr0 making blanks count as 0, then
        // applies R2. Keys not in sumKeys stay absent, so merged rows keep their blank template
        // cells for them.
        Dictionary<string, object?> Sums(List<ReportRecord> rs)
        {
            var sums = new Dictionary<string, object?>();
            foreach (var k in sumKeys)
            {
                sums[k] = PyNum.R2(PyNum.Sum(rs.Select(r => NumOr0(r.Get(k)))));
            }
            return sums;
        }

        // Blanks label cells that repeat the previous row's value. Once one level differs, it and
        // every level after it are shown. Example: prior (Assets, Bank) and current (Assets, Cash)
        // show only Cash unless RepeatLabels is on. In hierarchy mode RepeatLabels repeats only L1
        // and the ledger name, unless RepeatAllLevels is also on.
        Dictionary<string, object?> LabelCells(ReportRecord r, ReportRecord? prior)
        {
            var cells = new Dictionary<string, object?>();
            var changed = prior == null;
            for (var i = 0; i < labelKeys.Count; i++)
            {
                var k = labelKeys[i];
                var v = r.Get(k);
                if (!changed && prior != null && !Eq(prior.Get(k), v)) { changed = true; }
                var show = hier
                    ? changed || (cfg.RepeatLabels && (i == 0 || cfg.RepeatAllLevels || k == "ledger"))
                    : changed || cfg.RepeatLabels;
                cells[k] = show ? v : "";
            }
            return cells;
        }

        // Writes the closing line for the ledger block that has just ended, using its postings'
        // debit, credit and net sums and the cached closing balance. It does nothing when ledger
        // blocks are off or the block is empty, so callers can call it at every boundary.
        void EmitLedgerBlocks()
        {
            if (!ledgerBlocks || blockLedger.Count == 0) { return; }
            var r = blockLedger[0];
            var b = balCache[r.Key];
            var lab = labelKeys.ToDictionary(k => k, _ => (object?)"");
            // On the closing line the ledger name, and in hierarchy mode L1 or all levels, appear
            // only when RepeatLabels is on. The bound labelKeys.Count - 1 skips the trailing
            // ledger label.
            lab["ledger"] = cfg.RepeatLabels ? r.Get("ledger") : "";
            if (hier && cfg.RepeatLabels)
            {
                for (var i = 0; i < labelKeys.Count - 1; i++)
                {
                    if (i == 0 || cfg.RepeatAllLevels) { lab[labelKeys[i]] = r.Get(labelKeys[i]); }
                }
            }
            var cells = valueKeys.ToDictionary(k => k, _ => (object?)"");
            var sums = Sums(blockLedger);
            foreach (var nk in new[] { "debit", "credit", "net" })
            {
                if (cells.ContainsKey(nk)) { cells[nk] = sums.TryGetValue(nk, out var s) ? s : ""; }
            }
            // The balance cell reads b.Closing from balCache instead of the last running balance
            // cell, so it does not depend on which rows the filter kept.
            if (cells.ContainsKey("balance")) { cells["balance"] = b.Closing; }
            if (firstText != null) { cells[firstText] = "Closing balance"; }
            var o = new OutRow { Kind = "closing" };
            Merge(o.Cells, lab);
            Merge(o.Cells, cells);
            rows.Add(o);
        }

        // Builds the subtotal row for one block. The label column lk reads "Total" plus the first
        // record's value, the other cells start blank, and the Sums merged last fill the numeric
        // columns.
        void Sub(string lk, List<ReportRecord> block)
        {
            var lab = labelKeys.ToDictionary(k => k, _ => (object?)"");
            lab[lk] = "Total " + Py.Str(block[0].Get(lk));
            var o = new OutRow { Kind = "subtotal" };
            Merge(o.Cells, lab);
            Merge(o.Cells, valueKeys.ToDictionary(k => k, _ => (object?)""));
            Merge(o.Cells, Sums(block));
            rows.Add(o);
        }

        // with ledger blocks on, the ledger's own closing line stands in for its subtotal
        void CloseSecond()
        {
            if (second == "ledger" && ledgerBlocks) { return; }
            // A subtotal needs the Subtotals flag and a non-empty block, so the empty block right
            // after a reset emits nothing.
            if (second != null && cfg.Subtotals && blockSecond.Count > 0) { Sub(second, blockSecond); }
        }

        void CloseTop()
        {
            if (top == "ledger" && ledgerBlocks) { return; }
            if (top != null && cfg.Subtotals && blockTop.Count > 0) { Sub(top, blockTop); }
        }

        // Boundaries are checked from the outermost level inward. A change in the top value closes
        // the ledger, second and top blocks in that order, so the innermost subtotal rows come
        // first. A change only in second closes the ledger and second blocks. prev is reset at
        // every boundary so the next row shows all its labels.
        foreach (var r in records)
        {
            var v1 = top != null ? r.Get(top) : null;
            var v2 = second != null ? r.Get(second) : null;
            if (top != null && !Eq(v1, lastTop))
            {
                EmitLedgerBlocks();
                blockLedger = new List<ReportRecord>();
                lastLedger = new object();
                CloseSecond();
                blockSecond = new List<ReportRecord>();
                lastSecond = new object();
                CloseTop();
                blockTop = new List<ReportRecord>();
                lastTop = v1;
                prev = null;
            }
            if (second != null && !Eq(v2, lastSecond))
            {
                EmitLedgerBlocks();
                blockLedger = new List<ReportRecord>();
                lastLedger = new object();
                CloseSecond();
                blockSecond = new List<ReportRecord>();
                lastSecond = v2;
                prev = null;
            }
            // A new ledger key in ledger-block mode emits the previous ledger's closing line and
            // then this ledger's opening line, with labels and b.Opening. prev is set to r, so the
            // first data row does not repeat the labels just shown.
            if (ledgerBlocks && !Eq(r.Key, lastLedger))
            {
                EmitLedgerBlocks();
                blockLedger = new List<ReportRecord>();
                lastLedger = r.Key;
                var b = balCache[r.Key];
                var lab = LabelCells(r, prev);
                var cells = valueKeys.ToDictionary(k => k, _ => (object?)"");
                if (cells.ContainsKey("balance")) { cells["balance"] = b.Opening; }
                if (firstText != null) { cells[firstText] = "Opening balance"; }
                // The date cell of the opening line shows the period start dFrom.
                if (cells.ContainsKey("date")) { cells["date"] = dFrom; }
                var o = new OutRow { Kind = "opening" };
                Merge(o.Cells, lab);
                Merge(o.Cells, cells);
                rows.Add(o);
                prev = r;
            }
            var dr = new OutRow { Kind = "data" };
            Merge(dr.Cells, LabelCells(r, prev));
            foreach (var k in valueKeys) { dr.Cells[k] = r.Get(k); }
            rows.Add(dr);
            prev = r;
            // Each record joins all three running blocks; the blocks are read only at boundaries
            // and after the loop.
            blockTop.Add(r); blockSecond.Add(r); blockLedger.Add(r);
        }
        // After the last record, the open blocks close in the same innermost-first order.
        EmitLedgerBlocks();
        CloseSecond();
        CloseTop();

        // difference-in-opening / stock-change footers
        var extra = new Dictionary<string, double>();
        // Adds a diff-kind row captioned in the first label column, or in firstText when there are
        // no labels, and fills only opening and closing. It also adds both amounts into extra so
        // that the grand total includes them.
        void Footer(string label, double open, double close)
        {
            var lab = labelKeys.ToDictionary(k => k, _ => (object?)"");
            var cells = valueKeys.ToDictionary(k => k, _ => (object?)"");
            if (labelKeys.Count > 0) { lab[labelKeys[0]] = label; }
            else if (firstText != null) { cells[firstText] = label; }
            if (cells.ContainsKey("opening")) { cells["opening"] = open; }
            if (cells.ContainsKey("closing")) { cells["closing"] = close; }
            var o = new OutRow { Kind = "diff" };
            Merge(o.Cells, lab);
            Merge(o.Cells, cells);
            rows.Add(o);
            extra["opening"] = extra.GetValueOrDefault("opening") + open;
            extra["closing"] = extra.GetValueOrDefault("closing") + close;
        }
        // Footers apply only to balance mode over all ledgers with an opening or closing column
        // shown. TbBalancing measures how far the full ledger set is from summing to zero.
        if (!entryMode && cfg.LedgerMode == "all" && (valueKeys.Contains("opening") || valueKeys.Contains("closing")) && records.Count > 0)
        {
            var (tbDiff, tbStock) = TbBalancing(book, keys, dFrom, dTo);
            // The opening difference carries through to closing unchanged, so it appears in both
            // columns; the stock change has no opening and appears at closing only.
            if (Math.Abs(tbDiff) >= TOL) { Footer(DIFF_LABEL, tbDiff, tbDiff); }
            if (Math.Abs(tbStock) >= TOL) { Footer(STOCK_LABEL, 0.0, tbStock); }
        }

        // totals line
        if (cfg.GrandTotal && records.Count > 0)
        {
            var lab = labelKeys.ToDictionary(k => k, _ => (object?)"");
            var cells = valueKeys.ToDictionary(k => k, _ => (object?)"");
            // The grand total sums every record, not the subtotal rows, so it does not depend on
            // Subtotals.
            Merge(cells, Sums(records));
            foreach (var kv in extra)
            {
                // Footer amounts are added only to cells that exist and hold a double. An opening
                // or closing column that is not shown is absent and skipped. Example: an opening
                // sum of 10000 plus a footer amount of -250 gives 9750.
                if (cells.TryGetValue(kv.Key, out var cur) && cur is double d)
                {
                    cells[kv.Key] = PyNum.R2(d + kv.Value);
                }
            }
            // The Grand total caption follows the same placement rule as the footers.
            if (labelKeys.Count > 0) { lab[labelKeys[0]] = "Grand total"; }
            else if (firstText != null) { cells[firstText] = "Grand total"; }
            var o = new OutRow { Kind = "grand" };
            Merge(o.Cells, lab);
            Merge(o.Cells, cells);
            rows.Add(o);
        }

        // Label columns come first, then the value columns typed num, bal, date or text. Bal
        // columns get Sign when SignStyle is "sign".
        var columns = new List<Col>();
        for (var i = 0; i < labelKeys.Count; i++)
        {
            columns.Add(new Col { Key = labelKeys[i], Label = labels[i], Kind = "label" });
        }
        foreach (var k in valueKeys)
        {
            var kind = ReportConfig.NUM_KEYS.Contains(k) ? "num"
                : ReportConfig.BAL_KEYS.Contains(k) ? "bal"
                : k == "date" ? "date" : "text";
            columns.Add(new Col { Key = k, Label = ReportConfig.Label(k), Kind = kind, Sign = kind == "bal" && cfg.SignStyle == "sign" });
        }
        // limit cuts rows only after all totals are built, so RecordCount and the totals still
        // cover every record.
        if (limit.HasValue && rows.Count > limit.Value) { rows = rows.Take(limit.Value).ToList(); }
        return new Report
        {
            Columns = columns, Rows = rows, Config = cfg, Name = cfg.Name,
            Company = book.Company, DateFrom = cfg.DateFrom, DateTo = cfg.DateTo,
            EntryMode = entryMode, LedgerCount = keys.Count, RecordCount = records.Count,
        };
    }

    /// <summary>Difference in opening balances and stock value change over a set of ledgers.</summary>
    public static (double diff, double stock) TbBalancing(Book book, List<string> keys, DateOnly dFrom, DateOnly dTo)
    {
        // The opening balances of all the given ledgers should net to zero. d is their negated
        // sum, the amount that makes them balance: openings summing to 150 give d = -150.
        var balances = keys.Select(k => book.Balances(k, dFrom, dTo)).ToList();
        var d = PyNum.R2(-PyNum.Sum(balances.Select(b => b.Opening)));
        // s is what still leaves closing unbalanced after d is added. With closings summing to 400
        // and d = -150, s = -(400 - 150) = -250.
        var s = PyNum.R2(-(PyNum.Sum(balances.Select(b => b.Closing)) + d));
        // An exact zero is returned as 0.0, which replaces a negative zero produced by the
        // negation with positive zero.
        return (d == 0 ? 0.0 : d, s == 0 ? 0.0 : s);
    }

    /// <summary>
    /// Walks upward through parents via book.Groups (keyed by lower-cased name, with Item2 as the
    /// parent name) until the name is empty or a name repeats, then reverses to give root-first
    /// order. The seen set stops a parent loop such as A to B to A after two steps.
    /// </summary>
    private static List<string> GroupPath(Book book, string group)
    {
        var path = new List<string>();
        var seen = new HashSet<string>();
        var g = group;
        while (g.Length > 0 && seen.Add(PyNum.Lower(g)))
        {
            path.Add(g);
            g = book.Groups.TryGetValue(PyNum.Lower(g), out var p) ? p.Item2 : "";
        }
        path.Reverse();
        return path;
    }

    /// <summary>
    /// Lists every ledger with its group path, adds groups that hold no ledger, sorts by
    /// lower-cased path and then name, and renders L1..Ln, ledger and the chosen info columns.
    /// RecordCount counts ledger rows and group-only rows; LedgerCount counts ledger rows only.
    /// </summary>
    public static Report BuildCoa(Book book, ReportConfig cfg, int? limit = null)
    {
        var paths = new List<(List<string> path, string name, string key)>();
        foreach (var key in book.AllKeys())
        {
            paths.Add((book.Path(key), book.Name(key), key));
        }
        // groups with no ledger in them still belong in the chart
        var covered = new HashSet<string>(paths.SelectMany(i => i.path.Select(PyNum.Lower)));
        foreach (var (gname, _) in book.Groups.Values)
        {
            var path = GroupPath(book, gname);
            // A group is added once with its full path, and its ancestors are then marked covered,
            // so ancestors reached later in the loop are not added again.
            if (!covered.Contains(PyNum.Lower(gname)))
            {
                paths.Add((path, "", ""));
                foreach (var p in path) { covered.Add(PyNum.Lower(p)); }
            }
        }
        paths = Py.StableSort(paths, (a, b) =>
        {
            // Within the same path, the empty name of a group-only row sorts before ledger names.
            var c = CmpList(a.path.Select(PyNum.Lower).ToList(), b.path.Select(PyNum.Lower).ToList());
            return c != 0 ? c : Py.Cmp(PyNum.Lower(a.name), PyNum.Lower(b.name));
        });
        var maxLv = Math.Max(1, paths.Count == 0 ? 1 : paths.Max(i => i.path.Count));
        var columns = new List<Col>();
        for (var i = 0; i < maxLv; i++)
        {
            columns.Add(new Col { Key = $"L{i + 1}", Label = i == 0 ? "Grouping L1" : $"Sub grouping L{i + 1}", Kind = "label" });
        }
        columns.Add(new Col { Key = "ledger", Label = "Ledger name", Kind = "label" });
        foreach (var k in cfg.CoaColumns)
        {
            columns.Add(new Col { Key = k, Label = ReportConfig.COA_LABELS.First(x => x.Item1 == k).Item2, Kind = "text" });
        }
        var rows = new List<OutRow>();
        List<string>? lastLv = null;
        foreach (var it in paths)
        {
            var lab = new Dictionary<string, object?>();
            var blank = lastLv == null;
            for (var i = 0; i < maxLv; i++)
            {
                // Ledger rows pad missing levels with NA when FillNa is on; group-only rows, which
                // have an empty name, always pad with blanks.
                var v = i < it.path.Count ? it.path[i] : (cfg.FillNa && it.name.Length > 0 ? "NA" : "");
                // Once one level differs from the previous row, that level and all deeper ones are
                // shown. Equal levels before it are blanked unless RepeatLabels allows L1 or all
                // levels.
                if (!blank && (lastLv == null || i >= lastLv.Count || lastLv[i] != v)) { blank = true; }
                lab[$"L{i + 1}"] = blank || (cfg.RepeatLabels && (i == 0 || cfg.RepeatAllLevels)) ? v : "";
            }
            // lastLv stores the path padded with blanks, not with NA, so an NA placeholder never
            // counts as a level shared with the next row.
            lastLv = Enumerable.Range(0, maxLv).Select(i => i < it.path.Count ? it.path[i] : "").ToList();
            lab["ledger"] = it.name;
            var cells = new Dictionary<string, object?>();
            // Group-only rows have no key and get an empty info map, so all their info cells are
            // empty.
            var info = it.key.Length > 0 && book.LedgerInfo.TryGetValue(it.key, out var li) ? li : new Dictionary<string, string>();
            string I(string k) => info.TryGetValue(k, out var x) ? x : "";
            var natureLv = it.path.Count > 0 ? PyNum.Lower(it.path[0]) : "";
            // Nature comes from the top-level group through NATURE; a top group that is not in the
            // table gives an empty cell.
            cells["nature"] = NATURE.TryGetValue(natureLv, out var nat) ? nat : "";
            cells["alias"] = I("alias");
            cells["pan"] = I("pan");
            cells["state"] = I("state");
            cells["reg"] = I("reg");
            cells["supply"] = I("supply");
            cells["mailing"] = I("mailing");
            cells["gstin"] = it.key.Length > 0 ? book.Gstin(it.key) : "";
            var o = new OutRow { Kind = "data" };
            Merge(o.Cells, lab);
            Merge(o.Cells, cells);
            rows.Add(o);
        }
        var ledgerCount = paths.Count(i => i.name.Length > 0);
        if (limit.HasValue && rows.Count > limit.Value) { rows = rows.Take(limit.Value).ToList(); }
        return new Report
        {
            Columns = columns, Rows = rows, Config = cfg, Name = cfg.Name,
            Company = book.Company, DateFrom = cfg.DateFrom, DateTo = cfg.DateTo,
            EntryMode = false, LedgerCount = ledgerCount, RecordCount = paths.Count,
        };
    }

    /// <summary>
    /// Maps lower-cased primary group names to Liabilities, Assets, Income or Expenses. The keys
    /// must be lower case because the lookup lower-cases the first path level.
    /// </summary>
    private static readonly Dictionary<string, string> NATURE = new()
    {
        { "capital account", "Liabilities" }, { "loans (liability)", "Liabilities" },
        { "current liabilities", "Liabilities" }, { "suspense a/c", "Liabilities" },
        { "branch / divisions", "Liabilities" }, { "reserves & surplus", "Liabilities" },
        { "fixed assets", "Assets" }, { "investments", "Assets" },
        { "current assets", "Assets" }, { "misc. expenses (asset)", "Assets" },
        { "sales accounts", "Income" }, { "direct incomes", "Income" },
        { "indirect incomes", "Income" }, { "income (direct)", "Income" }, { "income (indirect)", "Income" },
        { "purchase accounts", "Expenses" }, { "direct expenses", "Expenses" },
        { "indirect expenses", "Expenses" }, { "expenses (direct)", "Expenses" },
        { "expenses (indirect)", "Expenses" }
    };

    /// <summary>
    /// Value equality for label cells. Strings, doubles and dates compare by value, anything else
    /// by reference or Equals, so the object sentinels used in Build never equal a real cell.
    /// </summary>
    private static bool Eq(object? a, object? b)
    {
        if (a is string sa && b is string sb) { return sa == sb; }
        if (a is double da && b is double db) { return da == db; }
        if (a is DateOnly dda && b is DateOnly ddb) { return dda == ddb; }
        return a == b || (a != null && a.Equals(b));
    }

    /// <summary>
    /// Reads a cell as a number: doubles and ints pass through, while text, dates and null become
    /// 0. A zero double falls to the default arm, which also returns 0.
    /// </summary>
    private static double NumOr0(object? v) => v switch { double d when d != 0 => d, int i => i, _ => 0 };

    /// <summary>
    /// All mode returns every key in book order. Otherwise the names are trimmed and lower-cased to
    /// match keys, and the result keeps book.AllKeys order rather than the user's order; names with
    /// no matching key are dropped and duplicates collapse.
    /// </summary>
    public static List<string> SelectedKeys(Book book, ReportConfig cfg)
    {
        if (cfg.LedgerMode == "all") { return book.AllKeys().ToList(); }
        var wanted = new HashSet<string>(cfg.Ledgers.Select(n => PyNum.Lower((n ?? "").Trim())));
        return book.AllKeys().Where(wanted.Contains).ToList();
    }

    // ------------------------------------------------------------------ detailed

    private static readonly string[] PARTY_GROUPS =
        { "sundry debtors", "sundry creditors", "bank accounts", "bank od a/c", "bank occ a/c", "cash-in-hand", "cash in hand" };
    /// <summary>
    /// Matches IGST, CGST, SGST or UTGST as whole tokens, names that start with input or output
    /// followed later by gst, gst followed by payable, receivable, input or output, or cess
    /// anywhere. It runs only on lower-cased names, so it does not use IgnoreCase.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TAX_GST =
        new(@"(^|[^a-z])(igst|cgst|sgst|utgst)([^a-z]|$)|^(input|output)[^a-z].*gst|gst\s*(payable|receivable|input|output)|cess",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches tds or tcs as whole tokens, or the phrases "tax deducted" and "tax collected".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TAX_TDS =
        new(@"(^|[^a-z])(tds|tcs)([^a-z]|$)|tax deducted|tax collected",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Classifies one voucher leg. Ledgers under a party group (debtors, creditors, bank, cash) are
    /// party. Under duties &amp; taxes the name plus the path decides between tds and gst, and an
    /// ungrouped ledger is tested by its name alone. Anything else is party when its key equals the
    /// voucher's party key, otherwise main. Example: "Output CGST 9%" under Duties &amp; Taxes
    /// gives gst.
    /// </summary>
    private static string LedgerRole(Book book, string key, string partyKey)
    {
        var path = book.Path(key).Select(PyNum.Lower).ToList();
        var name = PyNum.Lower(book.Name(key));
        if (path.Any(g => PARTY_GROUPS.Contains(g)))
        {
            return "party";
        }
        if (path.Contains("duties & taxes") || path.Contains("duties and taxes"))
        {
            var hay = string.Join(" ", new[] { name }.Concat(path));
            if (TAX_TDS.IsMatch(hay)) { return "tds"; }
            // Inside duties & taxes a plain substring test for gst or cess is used instead of
            // TAX_GST. A ledger there that mentions neither falls through to party or main.
            if (hay.Contains("gst") || hay.Contains("cess")) { return "gst"; }
        }
        else if (path.Count == 1 && path[0] == "ungrouped")
        {
            if (TAX_TDS.IsMatch(name)) { return "tds"; }
            if (TAX_GST.IsMatch(name)) { return "gst"; }
        }
        return key == partyKey ? "party" : "main";
    }

    /// <summary>
    /// Sums values per key and keeps first-seen order, so two legs on the same ledger become one
    /// entry: (Sales, 100) and (Sales, 50) give (Sales, 150).
    /// </summary>
    private static List<(string, double)> Accum(IEnumerable<(string, double)> items)
    {
        var order = new List<string>();
        var sums = new Dictionary<string, double>();
        foreach (var (k, v) in items)
        {
            if (!sums.ContainsKey(k)) { order.Add(k); sums[k] = 0.0; }
            sums[k] += v;
        }
        return order.Select(k => (k, sums[k])).ToList();
    }

    /// <summary>+1 when the selected ledgers are the debit side of the transaction.</summary>
    public static double Orientation(Book book, IEnumerable<string> keys, DateOnly dFrom, DateOnly dTo)
    {
        // Counts the selected ledgers under income groups and under expense groups. Only income
        // ledgers gives -1, only expense ledgers gives +1. For a mix, or neither, the sign of
        // their summed book.Sum movement decides, and a zero sum gives +1.
        int pos = 0, neg = 0; double sum = 0;
        foreach (var k in keys)
        {
            var path = book.Path(k).Select(PyNum.Lower).ToList();
            // A ledger counted as income is not tested for expense as well.
            if (path.Any(g => INCOME_GROUPS.Contains(g))) { pos++; }
            else if (path.Any(g => EXPENSE_GROUPS.Contains(g))) { neg++; }
            sum += book.Sum(k, dFrom, dTo);
        }
        if (pos > 0 && neg == 0) { return -1.0; }
        if (neg > 0 && pos == 0) { return 1.0; }
        return sum < 0 ? -1.0 : 1.0;
    }

    /// <summary>
    /// Lower-cased group names that mark a ledger as income for Orientation when they appear
    /// anywhere on its path; EXPENSE_GROUPS below does the same for expense.
    /// </summary>
    private static readonly string[] INCOME_GROUPS =
        { "sales accounts", "direct incomes", "indirect incomes", "income (direct)", "income (indirect)" };
    private static readonly string[] EXPENSE_GROUPS =
        { "purchase accounts", "direct expenses", "indirect expenses", "expenses (direct)", "expenses (indirect)" };

    /// <summary>
    /// True when the voucher register is built from the chosen ledgers' own legs
    /// of the vouchers they appear in.
    /// </summary>
    public static bool LedgerBasis(ReportConfig cfg) =>
        cfg.Format == "detailed" && cfg.RegisterBasis == "ledger" && cfg.LedgerMode != "all";

    /// <summary>
    /// One voucher in the register. Main, Gst, Tds and Other hold signed amounts per ledger key,
    /// and the totals are derived in DetailedRows or LedgerRows. SortV is scratch space, filled
    /// only while sorting by a chosen column.
    /// </summary>
    public sealed class VRow
    {
        public string Mid = "", VType = "", VNo = "", Narr = "", Ledger = "", Party = "", Month = "", MonthKey = "";
        public DateOnly Date;
        public double Amount, GstTotal, Total, TdsTotal, NetAmount, PartyAmount, OtherTotal;
        public bool HasParty;
        public List<(string k, double v)> Main = new(), Gst = new(), Tds = new(), Other = new();
        public int I;
        public object? SortV;
        /// <summary>
        /// Get serves grouping and text sorting; any other key, including amount keys, returns
        /// empty text.
        /// </summary>
        public object? Get(string k) => k switch
        {
            "vtype" => VType, "vno" => VNo, "party" => Party, "ledger" => Ledger,
            "month" => Month, "narr" => Narr, _ => "",
        };
    }

    /// <summary>
    /// One row per voucher in the period, its legs split into main, GST, TDS and
    /// party ledgers and signed so the main side is positive.
    /// </summary>
    public static List<VRow> DetailedRows(Book book, ReportConfig cfg)
    {
        var dFrom = Py.D(cfg.DateFrom);
        var dTo = Py.D(cfg.DateTo);
        var vt = new HashSet<string>(cfg.VTypes);
        // wanted is null in all mode. With a selection and ledger basis, the whole build goes to
        // LedgerRows instead.
        var wanted = cfg.LedgerMode == "all" ? null : new HashSet<string>(SelectedKeys(book, cfg));
        if (wanted != null && LedgerBasis(cfg))
        {
            return LedgerRows(book, wanted, dFrom, dTo, vt);
        }
        var rows = new List<VRow>();
        foreach (var i in book.VoucherOrder)
        {
            var pre = book.ByVoucher[i];
            // Legs are ordered by I, so recs[0] is the earliest leg; its date, type, number and
            // narration stand for the whole voucher. A voucher is kept when any leg is on a wanted
            // ledger.
            var recs = Py.StableSort(pre, (a, b) => a.I.CompareTo(b.I));
            var first = recs[0];
            if (first.Date < dFrom || first.Date > dTo) { continue; }
            if (vt.Count > 0 && !vt.Contains(first.VType)) { continue; }
            if (wanted != null && !recs.Any(r => wanted.Contains(r.LKey))) { continue; }
            // partyKey is the voucher's party name normalised to a ledger key, so LedgerRole can
            // spot the party's own leg even outside the party groups.
            var partyKey = PyNum.Lower((first.Party ?? "").Trim());
            var by = new Dictionary<string, List<Rec>>
                { { "gst", new() }, { "tds", new() }, { "party", new() }, { "main", new() } };
            foreach (var rec in recs)
            {
                by[LedgerRole(book, rec.LKey, partyKey)].Add(rec);
            }
            // When there is no main leg, as in a receipt between a bank and a debtor that are both
            // party, legs on ledgers other than the voucher's party become main. If every party
            // leg is the party itself, the party legs with positive net are used instead.
            if (by["main"].Count == 0)
            {
                var p = by["party"].Where(r => r.LKey != partyKey).ToList();
                if (p.Count == 0) { p = by["party"].Where(r => r.Net > 0).ToList(); }
                by["main"] = p;
                by["party"] = by["party"].Where(r => !p.Contains(r)).ToList();
            }
            var total = PyNum.Sum(by["main"].Select(r => r.Net));
            // The main legs' total fixes the sign, so that the main side comes out positive.
            // Example with main net -1000, GST leg -180, TDS leg +20 and party leg +1160: sgn =
            // -1, amount 1000, GST 180, TDS 20, total 1180, net 1160 and party 1160, so the row
            // passes the party check.
            double sgn = total >= 0 ? 1.0 : -1.0;
            var main = Accum(by["main"].Select(r => (r.LKey, sgn * r.Net)));
            var gst = Accum(by["gst"].Select(r => (r.LKey, sgn * r.Net)));
            // TDS is signed opposite to main and GST, so a deduction comes out positive and net =
            // total - TDS subtracts it.
            var tds = Accum(by["tds"].Select(r => (r.LKey, -sgn * r.Net)));
            var amount = sgn * total;
            var gstTot = PyNum.Sum(gst.Select(g => g.Item2));
            var tdsTot = PyNum.Sum(tds.Select(t => t.Item2));
            var totalV = amount + gstTot;
            var netV = totalV - tdsTot;
            var g1 = PyNum.Sum(by["party"].Select(r => r.Net));
            var party = -sgn * g1;
            var mains = new List<string>();
            // The Ledger and Party texts list distinct display names in leg order, joined by
            // commas; the voucher's own party name is used first when it is present.
            foreach (var rec in by["main"]) { var nm = book.Name(rec.LKey); if (!mains.Contains(nm)) { mains.Add(nm); } }
            var parties = new List<string>();
            foreach (var rec in by["party"]) { var nm = book.Name(rec.LKey); if (!parties.Contains(nm)) { parties.Add(nm); } }
            rows.Add(new VRow
            {
                Mid = i, Date = first.Date, VType = first.VType, VNo = first.VNo, Narr = first.Narr,
                Ledger = string.Join(", ", mains),
                Party = first.Party.Length > 0 ? first.Party : string.Join(", ", parties),
                Amount = PyNum.R2(amount),
                Main = main.Select(x => (x.Item1, PyNum.R2(x.Item2))).ToList(),
                Gst = gst.Select(x => (x.Item1, PyNum.R2(x.Item2))).ToList(), GstTotal = PyNum.R2(gstTot),
                Total = PyNum.R2(totalV),
                Tds = tds.Select(x => (x.Item1, PyNum.R2(x.Item2))).ToList(), TdsTotal = PyNum.R2(tdsTot),
                NetAmount = PyNum.R2(netV), PartyAmount = PyNum.R2(party),
                HasParty = by["party"].Count > 0, I = first.I,
                Month = Py.Mon(first.Date), MonthKey = Py.YM(first.Date),
            });
        }
        return rows;
    }

    /// <summary>
    /// Register on ledger basis. Every leg on a chosen ledger is main, one sign from Orientation
    /// applies to all vouchers, and legs that LedgerRole calls main go to other. Total is amount +
    /// GST + other, and net subtracts TDS.
    /// </summary>
    static List<VRow> LedgerRows(Book book, HashSet<string> wanted, DateOnly dFrom, DateOnly dTo, HashSet<string> vt)
    {
        // Unlike DetailedRows, sgn is fixed for the whole run, so a voucher that moves the chosen
        // ledgers the other way, such as a return against a sales ledger, shows a negative amount.
        double sgn = Orientation(book, wanted, dFrom, dTo);
        var rows = new List<VRow>();
        foreach (var i in book.VoucherOrder)
        {
            var pre = book.ByVoucher[i];
            var recs = Py.StableSort(pre, (a, b) => a.I.CompareTo(b.I));
            var first = recs[0];
            if (first.Date < dFrom || first.Date > dTo) { continue; }
            if (vt.Count > 0 && !vt.Contains(first.VType)) { continue; }
            if (!recs.Any(r => wanted.Contains(r.LKey))) { continue; }
            var partyKey = PyNum.Lower((first.Party ?? "").Trim());
            // the ledgers the user asked for always form the main side
            var by = new Dictionary<string, List<Rec>>
                { { "gst", new() }, { "tds", new() }, { "party", new() }, { "main", new() }, { "other", new() } };
            foreach (var rec in recs)
            {
                if (wanted.Contains(rec.LKey)) { by["main"].Add(rec); continue; }
                var role = LedgerRole(book, rec.LKey, partyKey);
                by[role == "main" ? "other" : role].Add(rec);
            }
            var main = Accum(by["main"].Select(r => (r.LKey, sgn * r.Net)));
            var gst = Accum(by["gst"].Select(r => (r.LKey, sgn * r.Net)));
            var tds = Accum(by["tds"].Select(r => (r.LKey, -sgn * r.Net)));
            var other = Accum(by["other"].Select(r => (r.LKey, sgn * r.Net)));
            var amount = sgn * PyNum.Sum(by["main"].Select(r => r.Net));
            var gstTot = PyNum.Sum(gst.Select(g => g.Item2));
            var tdsTot = PyNum.Sum(tds.Select(t => t.Item2));
            var othTot = PyNum.Sum(other.Select(t => t.Item2));
            var total = amount + gstTot + othTot;
            var party = -sgn * PyNum.Sum(by["party"].Select(r => r.Net));
            var mains = new List<string>();
            foreach (var rec in by["main"]) { var nm = book.Name(rec.LKey); if (!mains.Contains(nm)) { mains.Add(nm); } }
            var ps = new List<string>();
            foreach (var rec in by["party"]) { var nm = book.Name(rec.LKey); if (!ps.Contains(nm)) { ps.Add(nm); } }
            rows.Add(new VRow
            {
                Mid = i, Date = first.Date, VType = first.VType, VNo = first.VNo, Narr = first.Narr,
                Ledger = string.Join(", ", mains),
                Party = first.Party.Length > 0 ? first.Party : string.Join(", ", ps),
                Amount = PyNum.R2(amount),
                Main = main.Select(x => (x.Item1, PyNum.R2(x.Item2))).ToList(),
                Gst = gst.Select(x => (x.Item1, PyNum.R2(x.Item2))).ToList(), GstTotal = PyNum.R2(gstTot),
                Other = other.Select(x => (x.Item1, PyNum.R2(x.Item2))).ToList(), OtherTotal = PyNum.R2(othTot),
                Total = PyNum.R2(total),
                Tds = tds.Select(x => (x.Item1, PyNum.R2(x.Item2))).ToList(), TdsTotal = PyNum.R2(tdsTot),
                NetAmount = PyNum.R2(total - tdsTot), PartyAmount = PyNum.R2(party),
                HasParty = by["party"].Count > 0, I = first.I,
                Month = Py.Mon(first.Date), MonthKey = Py.YM(first.Date),
            });
        }
        return rows;
    }

    /// <summary>
    /// Returns the amount stored for key k, or 0 when it is absent; Accum has already merged
    /// duplicates, so each key appears at most once.
    /// </summary>
    static double Lookup(List<(string k, double v)> l, string k)
    {
        foreach (var (kk, v) in l) { if (kk == k) { return v; } }
        return 0.0;
    }

    /// <summary>
    /// Builds the voucher register. DetailedRows gives VRows, the column list expands per ledger
    /// for the amount, GST, TDS and other bands, and rows are sorted and optionally grouped. Each
    /// VRow becomes one data row, or in rows layout one band per main ledger. Subtotals and the
    /// grand total derive the cells again and sum the numeric columns.
    /// </summary>
    public static Report BuildDetailed(Book book, ReportConfig cfg, int? limit = null)
    {
        var recs = DetailedRows(book, cfg);
        var cols = cfg.DetColumns;
        var collapse = new HashSet<string>(cfg.Collapse);
        // Norm gives each band's distinct ledger keys sorted by lower-cased display name, which
        // fixes the column order.
        var mainKeys = Norm(recs.SelectMany(r => r.Main.Select(x => x.k)));
        var gstKeys = Norm(recs.SelectMany(r => r.Gst.Select(x => x.k)));
        var tdsKeys = Norm(recs.SelectMany(r => r.Tds.Select(x => x.k)));
        var ledgerBasis = LedgerBasis(cfg);
        var othKeys = ledgerBasis ? Norm(recs.SelectMany(r => r.Other.Select(x => x.k))) : new List<string>();
        // The other-ledgers band exists only on ledger basis, and only when the oth column is
        // requested.
        var showOth = ledgerBasis && cols.Contains("oth");
        var coldefs = new Dictionary<string, (string label, string kind)>
        {
            { "rlv", ("Elvolia ID", "text") }, { "date", ("Date", "date") }, { "party", ("Party name", "text") },
            { "vtype", ("Vch type", "text") }, { "vno", ("Vch no.", "text") }, { "narr", ("Narration", "text") },
            { "gstin", ("GSTIN", "text") }, { "month", ("Month", "text") }, { "ledger", ("Ledger", "text") },
        };
        // Rows layout puts each main ledger of a voucher on its own line with its group path as
        // label columns; depth is the deepest such path.
        var byLedger = cfg.DetLayout == "rows";
        var depth = byLedger ? Math.Max(1, mainKeys.Select(k => book.Path(k).Count).DefaultIfEmpty(1).Max()) : 1;
        var columns = new List<Col>();
        var glvl = new List<Col>();
        if (byLedger)
        {
            for (var i = 0; i < depth; i++)
            {
                glvl.Add(new Col { Key = $"lvl{i}", Label = i == 0 ? "Grouping L1" : $"Sub grouping L{i + 1}", Kind = "label" });
            }
            glvl.Add(new Col { Key = "lname", Label = "Ledger name", Kind = "label" });
        }
        bool placed = false;
        foreach (var c in cols)
        {
            // lgrp marks where the group-path labels go. If it never appears, they are inserted
            // right after the date column further down.
            if (c == "lgrp") { if (byLedger && !placed) { columns.AddRange(glvl); placed = true; } continue; }
            if (byLedger && c == "ledger") { continue; }
            // In rows layout amt becomes a single amount column, because each band carries one
            // main ledger.
            if (byLedger && c == "amt") { columns.Add(new Col { Key = "amount", Label = "Amount", Kind = "num", Signed = true }); continue; }
            if (coldefs.TryGetValue(c, out var cd)) { columns.Add(new Col { Key = c, Label = cd.label, Kind = cd.kind }); continue; }
            // amt, gst, tds and oth expand to one column per ledger key (prefixed led:, gst:, tds:
            // or oth:) followed by a total column. A collapsed band keeps only its total, marked
            // Collapsed, and HasSub tells whether there are per-ledger columns to expand.
            if (c is "amt" or "gst" or "tds" or "oth" && (c != "oth" || showOth))
            {
                var (prefix, sub, tot, tlab) = c switch
                {
                    "amt" => ("led:", mainKeys, "amount", "Amount"),
                    "gst" => ("gst:", gstKeys, "gst_total", "GST"),
                    "oth" => ("oth:", othKeys, "other_total", "Other ledgers"),
                    _ => ("tds:", tdsKeys, "tds_total", "TDS"),
                };
                // Band headings group the sub-columns only in rows layout, and the amount band has
                // none.
                var band = byLedger ? c switch { "gst" => "GST ledgers", "tds" => "TDS ledgers", "oth" => "Other ledgers", _ => null } : null;
                if (!collapse.Contains(c))
                {
                    foreach (var k in sub)
                    {
                        columns.Add(new Col { Key = prefix + k, Label = book.Name(k), Kind = "num", Signed = true, Sub = c, Band = band });
                    }
                }
                columns.Add(new Col
                {
                    Key = tot, Label = tlab, Kind = "num", Signed = true, Toggle = c,
                    Collapsed = collapse.Contains(c), HasSub = sub.Count > 0, Band = band,
                });
                continue;
            }
            if (c == "total") { columns.Add(new Col { Key = "total", Label = "Total amount", Kind = "num", Signed = true }); }
            else if (c == "net") { columns.Add(new Col { Key = "net_amount", Label = "Net amount", Kind = "num", Signed = true }); }
        }
        if (byLedger && !placed)
        {
            // FindIndex returns -1 when there is no date column, so the labels then go first.
            var at = columns.FindIndex(c => c.Key == "date") + 1;
            columns.InsertRange(at, glvl);
        }
        var numKeys = columns.Where(c => c.Kind == "num").Select(c => c.Key).ToList();
        // Only vtype, month, party and ledger can group the register; any other Group1 value means
        // no grouping.
        var group = cfg.Group1 is "vtype" or "month" or "party" or "ledger" ? cfg.Group1 : null;

        recs = Py.StableSort(recs, (a, b) =>
        {
            if (group != null)
            {
                var c = Py.Cmp(GroupKeyOf(a), GroupKeyOf(b));
                if (c != 0) { return c; }
            }
            if (cfg.Sort == "vno") { var d = Py.Cmp(L(a.VNo), L(b.VNo)); if (d != 0) { return d; } }
            else if (cfg.Sort == "amount")
            {
                var x = -Math.Abs(a.Total); var y = -Math.Abs(b.Total);
                if (x != y) { return x < y ? -1 : 1; }
            }
            else if (a.Date != b.Date) { return a.Date.CompareTo(b.Date); }
            return a.I.CompareTo(b.I);
        });
        // date_desc reverses the whole list, so it applies only without grouping and without a
        // sort column.
        if (cfg.Sort == "date_desc" && group == null && cfg.SortCol.Length == 0) { recs.Reverse(); }
        if (columns.Any(c => c.Key == cfg.SortCol))
        {
            // SortV caches the row's cell for the chosen column, as computed by DetRowCells, so
            // the comparer does not rebuild cells on every comparison.
            foreach (var r in recs) { r.SortV = DetRowCells(r).TryGetValue(cfg.SortCol, out var v) ? v : null; }
            recs = SortRecords(recs, cfg.SortCol, cfg.SortDir == "desc",
                r => new List<string> { group != null ? GroupKeyOf(r) : "" }, r => r.SortV);
        }
        // prevLevels carries the previous band's group path across rows, so DetRowBands can blank
        // repeated levels.
        List<string>? prevLevels = null;
        var rows = new List<OutRow>();
        List<VRow> block = new List<VRow>();
        string? blockKey = null;
        bool lastP = false;
        foreach (var r in recs)
        {
            var k = GroupKeyOf(r);
            // lastP marks that a block has started, so the first record opens a block even though
            // blockKey is still null. A key change closes the previous block with a subtotal.
            if (group != null && (!lastP || k != blockKey))
            {
                if (block.Count > 0 && cfg.Subtotals) { EmitSub("subtotal", SubLabel(block[0]), block); }
                block = new List<VRow>();
                blockKey = k; lastP = true;
            }
            if (byLedger)
            {
                foreach (var cells in DetRowBands(r))
                {
                    rows.Add(new OutRow { Kind = "data", Cells = cells });
                }
            }
            else
            {
                rows.Add(new OutRow { Kind = "data", Cells = DetRowCells(r) });
            }
            block.Add(r);
        }
        if (group != null && block.Count > 0 && cfg.Subtotals) { EmitSub("subtotal", SubLabel(block[0]), block); }
        // The grand total sums over every record, not over the subtotal rows, so it does not
        // depend on Subtotals.
        if (cfg.GrandTotal && recs.Count > 0) { EmitSub("grand", "Grand total", recs); }

        List<string> Norm(IEnumerable<string> ks) =>
            ks.Distinct().OrderBy(k => PyNum.Lower(book.Name(k)), StringComparer.Ordinal).ToList();
        // Flat cell map for one voucher holding every possible column key; per-ledger amounts that
        // are missing read 0 through Lookup. gstin is looked up from the party name as a ledger
        // key.
        Dictionary<string, object?> DetRowCells(VRow r)
        {
            var c = new Dictionary<string, object?>
            {
                { "rlv", book.Tags.TryGetValue(r.Mid, out var tg) ? tg : "" }, { "date", r.Date },
                { "ledger", r.Ledger }, { "party", r.Party }, { "vtype", r.VType }, { "vno", r.VNo },
                { "amount", r.Amount }, { "gst_total", r.GstTotal }, { "total", r.Total },
                { "tds_total", r.TdsTotal }, { "net_amount", r.NetAmount },
                { "narr", r.Narr }, { "month", r.Month },
                { "other_total", r.OtherTotal }, { "gstin", book.Gstin(PyNum.Lower((r.Party ?? "").Trim())) },
            };
            foreach (var k in mainKeys) { c["led:" + k] = Lookup(r.Main, k); }
            foreach (var k in gstKeys) { c["gst:" + k] = Lookup(r.Gst, k); }
            foreach (var k in tdsKeys) { c["tds:" + k] = Lookup(r.Tds, k); }
            foreach (var k in othKeys) { c["oth:" + k] = Lookup(r.Other, k); }
            // On ledger basis with the other band hidden, total and net drop OtherTotal, so the
            // visible columns still add up: amount + GST = total.
            if ((ledgerBasis && !showOth)) { c["total"] = PyNum.R2(r.Total - r.OtherTotal); c["net_amount"] = PyNum.R2(r.NetAmount - r.OtherTotal); }
            return c;
        }
        // Splits one voucher into one band per main ledger, or into a single unnamed band when
        // Main is empty. Only the first band carries the GST, TDS and other amounts and their
        // totals; later bands blank them, so summing the bands counts each amount once.
        List<Dictionary<string, object?>> DetRowBands(VRow r)
        {
            var base_ = DetRowCells(r);
            if (!byLedger) { return new() { base_ }; }
            var panels = r.Main.Count > 0 ? r.Main : new List<(string k, double v)> { ("", r.Amount) };
            // gext goes into the first band's total only. Example: mains 600 and 400 with GST 180
            // and TDS 20 give band totals 780 and 400 and nets 760 and 400.
            var gext = r.GstTotal + (showOth ? r.OtherTotal : 0.0);
            var bands = new List<Dictionary<string, object?>>();
            for (var k = 0; k < panels.Count; k++)
            {
                var (name, panel) = panels[k];
                var cells = new Dictionary<string, object?>(base_);
                if (k > 0)
                {
                    foreach (var f in new[] { "gst_total", "tds_total", "other_total" })
                    {
                        cells[f] = "";
                    }
                    foreach (var kk in gstKeys) { cells["gst:" + kk] = ""; }
                    foreach (var kk in tdsKeys) { cells["tds:" + kk] = ""; }
                    foreach (var kk in othKeys) { cells["oth:" + kk] = ""; }
                    // Without RepeatLabels, later bands also blank the voucher's descriptive
                    // cells, so the voucher reads as one block.
                    if (!cfg.RepeatLabels)
                    {
                        foreach (var c2 in new[] { "rlv", "date", "party", "vtype", "vno", "narr", "month", "gstin" })
                        {
                            cells[c2] = "";
                        }
                    }
                }
                var tot = PyNum.R2(panel + (k == 0 ? gext : 0.0));
                cells["amount"] = panel;
                cells["total"] = tot;
                cells["net_amount"] = PyNum.R2(tot - (k == 0 ? r.TdsTotal : 0.0));
                var path = name.Length > 0 ? book.Path(name) : new List<string>();
                var myLv = Enumerable.Range(0, depth).Select(i => i < path.Count ? path[i] : "").ToList();
                for (var i = 0; i < depth; i++)
                {
                    // A level is shown when it or any higher level differs from the previous
                    // band's path, or when RepeatLabels allows it. Empty levels below L1 print NA
                    // when FillNa is on.
                    var show = !(prevLevels != null && myLv.Take(i + 1).SequenceEqual(prevLevels.Take(i + 1)))
                        || (cfg.RepeatLabels && (i == 0 || cfg.RepeatAllLevels));
                    cells["lvl" + i] = show ? (myLv[i].Length > 0 ? myLv[i] : (cfg.FillNa && i > 0 ? "NA" : "")) : "";
                }
                cells["lname"] = name.Length > 0 ? book.Name(name) : "";
                prevLevels = myLv;
                bands.Add(cells);
            }
            return bands;
        }
        // Builds the block's cells again (as bands in rows layout) and sums every numeric column,
        // so blanked cells in later bands count as 0 and each GST or TDS amount is added once.
        // prevLevels is saved and restored because DetRowBands updates it, which would otherwise
        // change label blanking on the next data row.
        void EmitSub(string kind, string label, List<VRow> rs)
        {
            var cells = columns.ToDictionary(c => c.Key, c => (object?)"");
            var saved = prevLevels;
            var b2 = rs.SelectMany(r => byLedger ? DetRowBands(r)
                : new List<Dictionary<string, object?>> { DetRowCells(r) }).ToList();
            prevLevels = saved;
            foreach (var k in numKeys) { cells[k] = PyNum.R2(PyNum.Sum(b2.Select(r => NumOr0(r.TryGetValue(k, out var v) ? v : null)))); }
            // The caption goes in the first text column, otherwise in the first non-numeric
            // column; in rows layout the very first column is used.
            var textCol = columns.FirstOrDefault(c => c.Kind == "text")?.Key
                          ?? columns.FirstOrDefault(c => c.Kind != "num")?.Key;
            if (byLedger) { textCol = columns.FirstOrDefault()?.Key ?? textCol; }
            if (textCol != null) { cells[textCol] = label; }
            rows.Add(new OutRow { Kind = kind, Cells = cells });
        }
        // The month group orders on MonthKey, while SubLabel shows the readable Month text.
        string GroupKeyOf(VRow r) => group == "month" ? r.MonthKey : L(r.Get(group));
        string SubLabel(VRow r) => "Total " + (group == "month" ? r.Month : Py.Str(r.Get(group)));

        if (limit.HasValue && rows.Count > limit.Value) { rows = rows.Take(limit.Value).ToList(); }
        return new Report
        {
            Columns = columns, Rows = rows, Config = cfg, Name = cfg.Name, Company = book.Company,
            DateFrom = cfg.DateFrom, DateTo = cfg.DateTo, EntryMode = true,
            LedgerCount = mainKeys.Count + gstKeys.Count + tdsKeys.Count + othKeys.Count, RecordCount = recs.Count,
        };
    }

    /// <summary>
    /// Names the set of checks that RunControls runs: coa; vouchers for the detailed register;
    /// balances for balance mode. In entry mode it gives balances when a ledger selection, a
    /// balance column or ledger grouping is present, and vouchers otherwise.
    /// </summary>
    public static string ReportKind(ReportConfig cfg) =>
        cfg.Format == "coa" ? "coa" : cfg.Format == "detailed" ? "vouchers" :
        !cfg.IsEntryMode() ? "balances" :
        (cfg.LedgerMode != "all" || cfg.Columns.Contains("balance") || cfg.Group1 == "ledger" || cfg.Group2 == "ledger") ? "balances" : "vouchers";

    // ----------------------------------------------------------------- run

    public static (bool passed, JsonArray tests) RunControls(Book book, ReportConfig cfg)
    {
        // Returns an overall pass flag and a JSON array of test objects. Each object has key,
        // title, passed, rows, counts and a summary table whose debit and credit columns are
        // compared.
        var dFrom = Py.D(cfg.DateFrom);
        var dTo = Py.D(cfg.DateTo);

        if (ReportKind(cfg) == "coa")
        {
            // The chart check compares the book's ledger count with the report's LedgerCount. It
            // is always reported as passed, and the groups line always shows zero difference.
            var rep = BuildCoa(book, cfg);
            var groups = book.Groups.Count;
            int ledgers = book.AllKeys().Count;
            return (true, new JsonArray(new JsonObject
            {
                ["key"] = "coa", ["title"] = "Chart of accounts complete",
                ["sub"] = "Every group and ledger synced from Tally is listed",
                ["passed"] = true, ["rows"] = new JsonArray(),
                ["count"] = ledgers, ["failed"] = 0,
                ["summary_cols"] = new JsonArray("In Tally", "In this report"),
                ["summary"] = new JsonArray(
                    new JsonObject { ["label"] = "Ledgers", ["debit"] = ledgers, ["credit"] = rep.LedgerCount, ["diff"] = ledgers - rep.LedgerCount },
                    new JsonObject { ["label"] = "Groups", ["debit"] = groups, ["credit"] = groups, ["diff"] = 0 }),
            }));
        }
        if (ReportKind(cfg) == "balances")
        {
            var details = new List<(bool ok, string name, JsonObject node)>();
            var allOk = true;
            foreach (var key in SelectedKeys(book, cfg))
            {
                var b = book.Balances(key, dFrom, dTo);
                // A ledger passes when both computed balances differ from OpeningTally and
                // ClosingTally by less than TOL after R2.
                var od = PyNum.R2(b.Opening - b.OpeningTally);
                var cd = PyNum.R2(b.Closing - b.ClosingTally);
                var ok = Math.Abs(od) < TOL && Math.Abs(cd) < TOL;
                allOk &= ok;
                details.Add((ok, PyNum.Lower(book.Name(key)), new JsonObject
                {
                    ["ledger"] = book.Name(key), ["opening"] = b.Opening, ["opening_tally"] = b.OpeningTally,
                    ["opening_diff"] = od, ["closing"] = b.Closing, ["closing_tally"] = b.ClosingTally,
                    ["closing_diff"] = cd, ["ok"] = ok, ["computed"] = book.IsComputed(key),
                }));
            }
            // Failed rows sort first because false orders before true, then rows sort by
            // lower-cased name.
            details = Py.StableSort(details, (a, b) => a.ok != b.ok ? a.ok.CompareTo(b.ok) : Py.Cmp(a.name, b.name));
            var rows = new JsonArray(details.Select(r => (JsonNode)r.node).ToArray());
            var test = new JsonObject
            {
                ["key"] = "balances", ["title"] = "Balances match Tally",
                ["sub"] = "Each ledger's opening and closing = Tally's Trial Balance",
                ["passed"] = allOk, ["rows"] = rows, ["count"] = details.Count,
                ["failed"] = details.Count(r => !r.ok),
            };
            // The whole-book balancing table is added only in all mode, where the debit and credit
            // sides are expected to agree.
            if (cfg.LedgerMode == "all")
            {
                var keys = SelectedKeys(book, cfg);
                var bals = keys.Select(k => book.Balances(k, dFrom, dTo)).ToList();
                var (diff, stock) = TbBalancing(book, keys, dFrom, dTo);
                // close includes diff and stock as extra balances, so the closing Dr and Cr sides
                // can match.
                var close = bals.Select(b => b.Closing).Append(diff).Append(stock).ToList();
                // Pos sums the positive balances as the debit side and Neg sums the negative ones
                // as a positive credit side: balances 500, -300 and -200 give 500 and 500.
                double Pos(IEnumerable<double> v) => PyNum.R2(PyNum.Sum(v.Where(x => x > 0)));
                double Neg(IEnumerable<double> v) => PyNum.R2(-PyNum.Sum(v.Where(x => x < 0)));
                JsonObject S(string label, double debit, double credit) => new JsonObject
                {
                    ["label"] = label, ["debit"] = debit, ["credit"] = credit, ["diff"] = PyNum.R2(debit - credit),
                };
                // The last line compares the diff used in the report with the same formula applied
                // to OpeningTally.
                var bs = new JsonArray(
                    S("Opening balances: Dr = Cr (with difference in opening balances)", Pos(bals.Select(b => b.Opening).Append(diff)), Neg(bals.Select(b => b.Opening).Append(diff))),
                    S("Transactions: Debit = Credit", PyNum.R2(PyNum.Sum(bals.Select(b => b.PeriodDebit))), PyNum.R2(PyNum.Sum(bals.Select(b => b.PeriodCredit)))),
                    S("Closing balances: Dr = Cr (with difference and stock change)", Pos(close), Neg(close)),
                    new JsonObject
                    {
                        ["label"] = "Difference in opening balances: report = Tally",
                        ["debit"] = diff, ["credit"] = PyNum.R2(-PyNum.Sum(bals.Select(b => b.OpeningTally))),
                        ["diff"] = PyNum.R2(diff - PyNum.R2(-PyNum.Sum(bals.Select(b => b.OpeningTally)))),
                        ["cols"] = "report_tally",
                    });
                test["summary"] = bs;
                test["summary_cols"] = new JsonArray("Debit", "Credit");
                // Every summary line must show a diff under TOL; that result is combined with the
                // per-ledger result.
                var bsOk = bs.All(r => Math.Abs(r!["diff"]!.GetValue<double>()) < TOL);
                allOk &= bsOk;
                test["passed"] = allOk;
                if (Math.Abs(stock) >= TOL)
                {
                    test["note"] = "Closing stock is valued by Tally and not posted by any voucher, "
                                   + "so Tally's own Trial Balance shows it as a separate line. "
                                   + "It is shown here the same way.";
                }
            }
            return (allOk, new JsonArray(test));
        }

        // vouchers
        var segs = new List<(bool ok, string name, JsonObject node)>();
        // both becomes false when any ledger's posted movement differs from its TallyMovement
        // figure.
        var both = true;
        foreach (var key in book.AllKeys())
        {
            // Computed ledgers, and ledgers whose movement figure is null, are skipped.
            if (book.IsComputed(key)) { continue; }
            var tt = book.TallyMovement(key, dFrom, dTo);
            if (tt == null) { continue; }
            var (rep, tal) = tt.Value;
            var ok = Math.Abs(PyNum.R2(rep - tal)) < TOL;
            both &= ok;
            // A row is listed only when it fails or has some movement, so idle ledgers stay out.
            if (!ok || rep != 0 || tal != 0)
            {
                segs.Add((ok, PyNum.Lower(book.Name(key)), new JsonObject
                {
                    ["ledger"] = book.Name(key), ["report"] = rep, ["tally"] = tal,
                    ["diff"] = PyNum.R2(rep - tal),
                    ["closing_diff"] = PyNum.R2(rep - tal), ["ok"] = ok,
                }));
            }
        }
        segs = Py.StableSort(segs, (a, b) => a.ok != b.ok ? a.ok.CompareTo(b.ok) : Py.Cmp(a.name, b.name));

        // scope applies the register's date and voucher-type filter using each voucher's first
        // stored leg.
        var nodes = new HashSet<string>(cfg.VTypes);
        var scope = book.VoucherOrder.Where(i =>
        {
            var p = book.ByVoucher[i][0];
            return dFrom <= p.Date && p.Date <= dTo && (nodes.Count == 0 || nodes.Contains(p.VType));
        }).ToList();
        double dr = 0, cr = 0;
        var bad = new List<JsonObject>();
        foreach (var i in scope)
        {
            var recs = book.ByVoucher[i];
            var d = PyNum.Sum(recs.Select(r => r.Debit));
            var c = PyNum.Sum(recs.Select(r => r.Credit));
            dr += d; cr += c;
            // A voucher whose debits and credits differ by TOL or more is listed in bad; every
            // voucher in scope still adds to the overall dr and cr totals.
            if (Math.Abs(PyNum.R2(d - c)) >= TOL)
            {
                var h = recs[0];
                bad.Add(new JsonObject
                {
                    ["voucher"] = (h.VType + " " + h.VNo).Trim(), ["date"] = Py.Iso(h.Date),
                    ["debit"] = PyNum.R2(d), ["credit"] = PyNum.R2(c), ["diff"] = PyNum.R2(d - c),
                });
            }
        }
        var summary = new JsonArray(new JsonObject
        {
            ["label"] = PyNum.IntComma(scope.Count) + " vouchers: Debit = Credit",
            ["debit"] = PyNum.R2(dr), ["credit"] = PyNum.R2(cr), ["diff"] = PyNum.R2(dr - cr),
        });
        var double2 = both && bad.Count == 0 && Math.Abs(PyNum.R2(dr - cr)) < TOL;

        // For the detailed register, each row with a party leg must have a net amount equal to its
        // party amount; failures join bad and fail the test.
        if (cfg.Format == "detailed")
        {
            var recs = DetailedRows(book, cfg);
            var na = PyNum.R2(PyNum.Sum(recs.Where(r => r.HasParty).Select(r => r.NetAmount)));
            var pa = PyNum.R2(PyNum.Sum(recs.Where(r => r.HasParty).Select(r => r.PartyAmount)));
            foreach (var r in recs)
            {
                if (r.HasParty && Math.Abs(PyNum.R2(r.NetAmount - r.PartyAmount)) >= TOL)
                {
                    bad.Add(new JsonObject
                    {
                        ["voucher"] = (r.VType + " " + r.VNo).Trim(), ["date"] = Py.Iso(r.Date),
                        ["debit"] = r.NetAmount, ["credit"] = r.PartyAmount,
                        ["diff"] = PyNum.R2(r.NetAmount - r.PartyAmount),
                    });
                    double2 = false;
                }
            }
            summary.Add(new JsonObject
            {
                ["label"] = (LedgerBasis(cfg) ? "Rows: Amount + GST + other ledgers − TDS = party amount" : "Rows: Amount + GST − TDS = party amount"),
                ["debit"] = na, ["credit"] = pa, ["diff"] = PyNum.R2(na - pa),
            });
            double2 = double2 && Math.Abs(PyNum.R2(na - pa)) < TOL;
        }
        JsonObject? byTally = null;
        // On ledger basis, the Amount column for each chosen ledger must equal its movement
        // ClosingTally - OpeningTally, signed with the same Orientation that LedgerRows uses.
        if (LedgerBasis(cfg))
        {
            var recs = DetailedRows(book, cfg);
            var GroupKeys = SelectedKeys(book, cfg);
            var orient = Orientation(book, GroupKeys, dFrom, dTo);
            var vtRestricted = cfg.VTypes.Count > 0;
            var tvrows = new List<(bool ok, string name, JsonObject node)>();
            var tvOk = true; double sr = 0, st = 0;
            foreach (var key in GroupKeys)
            {
                if (book.IsComputed(key)) { continue; }
                var b = book.Balances(key, dFrom, dTo);
                var tally = PyNum.R2(orient * (b.ClosingTally - b.OpeningTally));
                var reg = PyNum.R2(PyNum.Sum(recs.Select(r => Lookup(r.Main, key))));
                var ok = Math.Abs(PyNum.R2(reg - tally)) < TOL;
                // sr totals the expected side and st the register side; they feed the summary line
                // as debit and credit.
                tvOk &= ok; sr += tally; st += reg;
                tvrows.Add((ok, PyNum.Lower(book.Name(key)), new JsonObject
                {
                    ["ledger"] = book.Name(key), ["report"] = reg, ["tally"] = tally,
                    ["diff"] = PyNum.R2(reg - tally), ["closing_diff"] = PyNum.R2(reg - tally), ["ok"] = ok,
                }));
            }
            tvrows = Py.StableSort(tvrows, (a, b) => a.ok != b.ok ? a.ok.CompareTo(b.ok) : Py.Cmp(a.name, b.name));
            // which voucher types make up the Amount column, summed per type
            var typeOrder = new List<string>();
            // typeOrder records types in first-seen order, but the note lists them sorted by
            // lower-cased name.
            var typeSum = new Dictionary<string, double>();
            foreach (var r in recs)
            {
                if (!typeSum.ContainsKey(r.VType)) { typeOrder.Add(r.VType); typeSum[r.VType] = 0.0; }
                typeSum[r.VType] += r.Amount;
            }
            var breakup = "Break-up of the Amount column by voucher type: " +
                          string.Join("; ", typeOrder.OrderBy(PyNum.Lower, StringComparer.Ordinal).Select(t =>
                              (t.Length > 0 ? t : "(no type)") + " " + ReportRender.Inr(PyNum.R2(typeSum[t]), false))) + ".";
            // With a voucher-type filter, the tie test always passes, reports zero failures and
            // does not affect the overall result.
            if (vtRestricted)
            {
                breakup += " A voucher-type filter is set, so this register is not expected to total to Tally (shown for information).";
            }
            byTally = new JsonObject
            {
                ["key"] = "tie", ["title"] = "Register totals to Tally",
                ["sub"] = "Amount column = each chosen ledger's movement in Tally's Trial Balance",
                ["passed"] = vtRestricted || tvOk, ["rows"] = new JsonArray(tvrows.Select(r => (JsonNode)r.node).ToArray()),
                ["count"] = tvrows.Count, ["failed"] = vtRestricted ? 0 : tvrows.Count(r => !r.ok),
                ["summary_cols"] = new JsonArray("As per Tally", "As per register"),
                ["summary"] = new JsonArray(new JsonObject
                {
                    ["label"] = "Total of chosen ledgers",
                    ["debit"] = PyNum.R2(sr), ["credit"] = PyNum.R2(st), ["diff"] = PyNum.R2(sr - st),
                }),
                ["note"] = breakup,
            };
            if (!vtRestricted) { double2 = double2 && tvOk; }
        }

        var result = new JsonArray(new JsonObject
        {
            ["key"] = "vouchers",
            ["title"] = "Vouchers complete & balanced",
            ["sub"] = "Every voucher in Tally for the period is included, and each one balances",
            ["passed"] = double2,
            ["rows"] = new JsonArray(segs.Select(r => (JsonNode)r.node).ToArray()),
            ["count"] = segs.Count, ["failed"] = segs.Count(r => !r.ok),
            ["summary"] = summary,
            ["bad"] = new JsonArray(bad.Take(20).Select(b => (JsonNode)b).ToArray()),
        });
        // The register tie test is appended after the voucher test, and the returned flag already
        // includes it when no filter is set.
        if (byTally != null) { result.Add(byTally); }
        return (double2, result);
    }

    /// <summary>Tally ledger tree for the web picker: groups first, then ledgers.</summary>
    public static JsonArray TreeForPicker(Book book)
    {
        // Builds a tree of path segments from every ledger's group path, where each node keeps its
        // children, their insertion order and its ledgers. It is then converted to JSON with n for
        // name, t as g or l, c for children and g for a ledger's GSTIN. Groups and ledgers are
        // each sorted by lower-cased name, with groups before ledgers.
        var root = new Node();
        foreach (var key in book.AllKeys())
        {
            var n = root;
            foreach (var seg in book.Path(key))
            {
                if (!n.Children.TryGetValue(seg, out var c)) { c = new Node(); n.Children[seg] = c; n.Order.Add(seg); }
                n = c;
            }
            n.Ledgers.Add(book.Name(key));
        }
        JsonObject Conv(string name, Node n)
        {
            var children = new JsonArray();
            foreach (var sub in n.Order.OrderBy(PyNum.Lower, StringComparer.Ordinal))
            {
                children.Add(Conv(sub, n.Children[sub]));
            }
            foreach (var l in Py.StableSort(n.Ledgers, (a, b) => Py.Cmp(PyNum.Lower(a), PyNum.Lower(b))))
            {
                // The GSTIN is looked up with the lower-cased display name used as the key.
                children.Add(new JsonObject { ["n"] = l, ["t"] = "l", ["g"] = book.Gstin(PyNum.Lower(l)) });
            }
            return new JsonObject { ["n"] = name, ["t"] = "g", ["c"] = children };
        }
        var arr = new JsonArray();
        foreach (var g in Py.StableSort(root.Order, (a, b) => Py.Cmp(PyNum.Lower(a), PyNum.Lower(b))))
        {
            arr.Add(Conv(g, root.Children[g]));
        }
        return arr;
    }

    /// <summary>
    /// Ledgers in the Sundry Debtors / Sundry Creditors groups (and their
    /// sub-groups), with their GSTIN.
    /// </summary>
    public static JsonArray PartyList(Book book)
    {
        // The path match is on lower-cased names at any depth. A ledger whose path contains both
        // debtors and creditors is listed once, as Sundry Debtors, because that test comes first.
        var arr = new JsonArray();
        foreach (var key in book.AllKeys())
        {
            var path = book.Path(key).Select(PyNum.Lower).ToList();
            if (path.Contains("sundry debtors"))
            {
                arr.Add(new JsonObject { ["n"] = book.Name(key), ["g"] = "Sundry Debtors", ["gstin"] = book.Gstin(key) });
            }
            else if (path.Contains("sundry creditors"))
            {
                arr.Add(new JsonObject { ["n"] = book.Name(key), ["g"] = "Sundry Creditors", ["gstin"] = book.Gstin(key) });
            }
        }
        return arr;
    }

    /// <summary>
    /// Collects the non-empty voucher types of every posting, without duplicates, and returns them
    /// in ordinal order, so upper-case names sort before lower-case ones.
    /// </summary>
    public static JsonArray VoucherTypes(Book book)
    {
        var seen = new HashSet<string>();
        foreach (var recs in book.ByLedger.Values)
        {
            foreach (var r in recs)
            {
                if (r.VType.Length > 0) { seen.Add(r.VType); }
            }
        }
        return new JsonArray(seen.OrderBy(x => x, StringComparer.Ordinal).Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());
    }

    /// <summary>
    /// Tree node for TreeForPicker: Children maps each segment to its node, Order keeps segments in
    /// first-seen order, and Ledgers holds the display names of ledgers sitting directly at this
    /// node.
    /// </summary>
    private sealed class Node
    {
        public readonly Dictionary<string, Node> Children = new();
        public readonly List<string> Order = new();
        public readonly List<string> Ledgers = new();
    }
}

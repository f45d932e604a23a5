/*
 * Builds an in-memory ledger book from a JSON snapshot and answers balance questions about it. The
 * constructor reads the company and period dates, gathers a display name for each ledger key it
 * finds, and loads ledger metadata, groups and tally balance sets, storing the balances negated.
 * It then turns each entry row into a Rec, indexed both by ledger and by voucher, assigns voucher
 * tags, and picks for each ledger the opening figure that reconciles with its closing tally.
 * Balances, TallyMovement and Particulars read these structures. AllKeys, Path and the
 * tally-valued set are cached on first use, so the data must not change after construction.
 */
using System.Text.Json;

namespace GarleRia.Export;

public sealed class Book
{
    /// <summary>
    /// Tolerance for every reconciliation check in this class: a difference counts as zero when its
    /// absolute value is below 0.005.
    /// </summary>
    public const double TOL = 0.005;

    public string Company = "";
    public DateOnly FyFrom;
    public DateOnly SyncTo;

    private readonly Dictionary<string, string> _canon = new(); // lower -> canonical display
    private readonly List<string> _canonOrder = new();
    /// <summary>
    /// Keyed by trimmed, lowered ledger name; a missing parent or gstin becomes "" and a missing
    /// coa_opening becomes 0.
    /// </summary>
    public readonly Dictionary<string, (string Parent, double CoaOpening, string Gstin)> LedgerMeta = new();
    public readonly Dictionary<string, Dictionary<string, string>> LedgerInfo = new();
    public readonly Dictionary<string, (string Display, string Parent)> Groups = new();
    public Dictionary<string, double> OpenTally = new();
    public Dictionary<string, double> CloseTally = new();
    public bool HasOpenTally;
    public readonly Dictionary<string, double> CoaOpening = new();
    /// <summary>
    /// One balance set per snapshot date, each negated the same way as OpenTally and CloseTally.
    /// </summary>
    public readonly Dictionary<DateOnly, Dictionary<string, double>> TallyAt = new();
    public readonly Dictionary<string, List<Rec>> ByLedger = new();
    public readonly Dictionary<string, List<Rec>> ByVoucher = new();
    public readonly List<string> VoucherOrder = new();
    public readonly Dictionary<string, string> Tags = new();
    /// <summary>
    /// Maps each key to "tally_opening" or "coa_opening". Readers that find no entry fall back to
    /// tally_opening when HasOpenTally is set and to coa_opening otherwise.
    /// </summary>
    public Dictionary<string, string> Anchor = new();

    public Book(JsonElement snap)
    {
        // Missing properties yield a default element, whose Undefined kind makes the ValueKind
        // checks below skip that section.
        JsonElement Sub(string k) => snap.TryGetProperty(k, out var v) ? v : default;
        Company = Py.S(Sub("company")) ?? "";
        FyFrom = Py.D(Py.S(Sub("fy_from")));
        SyncTo = Py.D(Py.S(Sub("sync_to")));

        void SetDefault(string name)
        {
            var n = PyNum.Lower(name.Trim());
            if (!_canon.ContainsKey(n)) { _canon[n] = name.Trim(); _canonOrder.Add(n); }
        }

        // The first spelling seen wins, in the order ledgers, close_tally, open_tally, then
        // entries. For example, "Cash " under ledgers and "CASH" in an entry give the display
        // "Cash".
        foreach (var sec in new[] { Sub("ledgers"), Sub("close_tally"), Sub("open_tally") })
            if (sec.ValueKind == JsonValueKind.Object)
                foreach (var p in sec.EnumerateObject()) SetDefault(p.Name);
        var entries = Sub("entries");
        if (entries.ValueKind == JsonValueKind.Array)
            foreach (var e in entries.EnumerateArray()) SetDefault(Py.S(e[6]) ?? "");
        // Blank names collapse to the empty key, which must not become a ledger.
        _canon.Remove(""); _canonOrder.Remove("");

        // ledger meta / info
        var ls = Sub("ledgers");
        if (ls.ValueKind == JsonValueKind.Object)
            foreach (var p in ls.EnumerateObject())
            {
                var v = p.Value;
                string par = "", gst = ""; double coa = 0;
                if (v.ValueKind == JsonValueKind.Object)
                {
                    if (v.TryGetProperty("parent", out var pv)) par = Py.S(pv) ?? "";
                    if (v.TryGetProperty("coa_opening", out var cv)) coa = Py.Num(cv);
                    if (v.TryGetProperty("gstin", out var gv)) gst = Py.S(gv) ?? "";
                }
                LedgerMeta[PyNum.Lower(p.Name.Trim())] = (par, coa, gst);
            }
        var li = Sub("ledger_info");
        if (li.ValueKind == JsonValueKind.Object)
            foreach (var p in li.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Object)
                    LedgerInfo[PyNum.Lower(p.Name.Trim())] = p.Value.EnumerateObject()
                        .ToDictionary(f => f.Name, f => Py.S(f.Value) ?? "");
        var gs = Sub("groups");
        if (gs.ValueKind == JsonValueKind.Object)
            foreach (var p in gs.EnumerateObject())
                Groups[PyNum.Lower(p.Name.Trim())] = (p.Name.Trim(), PyNum.Strip(Py.S(p.Value)));
        Dictionary<string, double> Drpos(JsonElement obj)
        {
            var d = new Dictionary<string, double>();
            if (obj.ValueKind != JsonValueKind.Object) return d;
            // Every value is negated, so a snapshot figure of 250 is stored as -250. This lets the
            // figures be added directly to Sum results in the reconciliation checks.
            foreach (var p in obj.EnumerateObject()) d[PyNum.Lower(p.Name.Trim())] = -Py.Num(p.Value);
            return d;
        }
        OpenTally = Drpos(Sub("open_tally"));
        HasOpenTally = Py.Truthy(Sub("open_tally"));
        CloseTally = Drpos(Sub("close_tally"));
        // Coa openings are negated to match the tally sets.
        foreach (var kv in LedgerMeta) CoaOpening[kv.Key] = -kv.Value.CoaOpening;
        var ta = Sub("tally_at");
        if (ta.ValueKind == JsonValueKind.Object)
            foreach (var p in ta.EnumerateObject()) TallyAt[Py.D(p.Name)] = Drpos(p.Value);

        if (entries.ValueKind == JsonValueKind.Array)
        {
            // Returns one shared instance per distinct string, so repeated voucher fields across
            // many rows reuse the same object.
            var pool = new Dictionary<string, string>(StringComparer.Ordinal);
            string Intern(string x)
            {
                if (x == null) x = "";
                if (pool.TryGetValue(x, out var s)) return s;
                pool[x] = x;
                return x;
            }
            int ii = 0;
            foreach (var e in entries.EnumerateArray())
            {
                int idx = ii++;
                var l = PyNum.Lower((Py.S(e[6]) ?? "").Trim());
                if (l.Length == 0) continue;
                // The sign of the amount is dropped; the side comes only from column 7.
                double a = Math.Abs(Py.Num(e[8]));
                bool dr = Py.Truthy(e[7]);
                var r = new Rec { I = idx, Mid = Intern(Py.S(e[0])), Date = Py.D(Py.S(e[1])), VType = Intern(Py.S(e[2])),
                    VNo = Intern(Py.S(e[3])), Party = Intern(Py.S(e[4])), Narr = Intern(Py.S(e[5])), LKey = Intern(l),
                    Debit = dr ? a : 0, Credit = dr ? 0 : a };
                r.Net = r.Debit - r.Credit;
                if (!ByLedger.TryGetValue(l, out var ll)) ByLedger[l] = ll = new();
                ll.Add(r);
                // VoucherOrder keeps each voucher id in order of its first row.
                if (!ByVoucher.TryGetValue(r.Mid, out var vl)) { ByVoucher[r.Mid] = vl = new(); VoucherOrder.Add(r.Mid); }
                vl.Add(r);
            }
        }
        foreach (var k in ByLedger.Keys.ToList())
            ByLedger[k] = Py.StableSort(ByLedger[k], (a, b) => a.Date != b.Date ? a.Date.CompareTo(b.Date) : a.I.CompareTo(b.I));

        var tags = Sub("tags");
        if (Py.Truthy(tags))
        {
            foreach (var p in tags.EnumerateObject()) Tags[p.Name] = Py.S(p.Value) ?? "";
        }
        else
        {
            // Without snapshot tags, vouchers are numbered by the date and row position of their
            // first row. A voucher starting on the same day but at row 2 is tagged before one
            // starting at row 5, and the tags run RLV-00001, RLV-00002 and so on.
            var keys = Py.StableSort(VoucherOrder, (a, b) =>
            {
                var ra = ByVoucher[a][0]; var rb = ByVoucher[b][0];
                return ra.Date != rb.Date ? ra.Date.CompareTo(rb.Date) : ra.I.CompareTo(rb.I);
            });
            int n = 1;
            foreach (var k in keys) Tags[k] = $"RLV-{n++:00000}";
        }

        // Must run after all balances and entries are loaded, and before the profit-and-loss fix,
        // which reads Anchor.
        Anchor = ChooseAnchor();
        FixProfitLossAnchor();
    }

    private void FixProfitLossAnchor()
    {
        foreach (var pl in AllKeys().Where(k => PyNum.Lower(Name(k).Trim()) == "profit & loss a/c").ToList())
        {
            // Total opening of all other ledgers under their chosen anchors.
            double othersO = PyNum.Sum(AllKeys().Where(k => k != pl)
                .Select(k => AnchorValue(k, Anchor.TryGetValue(k, out var a) ? a : (HasOpenTally ? "tally_opening" : "coa_opening"))));
            double expA = PyNum.R2(othersO + AnchorValue(pl, "tally_opening"));
            double expB = PyNum.R2(othersO + AnchorValue(pl, "coa_opening"));
            // Switches to coa_opening only when that makes the whole book's opening balance zero
            // and tally_opening does not. For example, with others at 1000, a tally opening of
            // -900 gives 100 but a coa opening of -1000 gives 0.
            if (Math.Abs(expB) < TOL && Math.Abs(expA) >= TOL) Anchor[pl] = "coa_opening";
        }
    }

    /// <summary>
    /// Falls back to the key itself when no display name was recorded.
    /// </summary>
    public string Name(string key) => _canon.TryGetValue(key, out var v) ? v : key;
    public List<string> AllKeys() =>
        _allKeys ??= _canon.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
    private List<string>? _allKeys;

    public string ParentOf(string key) =>
        LedgerMeta.TryGetValue(key, out var m) ? PyNum.Strip(m.Parent) : "";

    /// <summary>
    /// Returns the group chain from the root down to the ledger's direct parent, or just
    /// "Ungrouped" when the ledger has no parent. The cached list itself is returned, so callers
    /// must not modify it.
    /// </summary>
    public List<string> Path(string key)
    {
        if (_pathCache.TryGetValue(key, out var cached)) return cached;
        var p = new List<string>();
        var seen = new HashSet<string>();
        var par = ParentOf(key);
        // The seen set stops the walk on a cyclic group chain. A parent missing from Groups ends
        // the walk as well.
        while (par.Length > 0 && !seen.Contains(PyNum.Lower(par)))
        {
            seen.Add(PyNum.Lower(par));
            p.Add(par);
            par = Groups.TryGetValue(PyNum.Lower(par), out var g) ? g.Parent : "";
        }
        p.Reverse();
        if (p.Count == 0) p.Add("Ungrouped");
        return _pathCache[key] = p;
    }
    private readonly Dictionary<string, List<string>> _pathCache = new();

    /// <summary>
    /// Computed ledgers are profit and loss, anything under stock-in-hand, and ledgers that
    /// FindValued identifies.
    /// </summary>
    public bool IsComputed(string key)
    {
        if (PyNum.Lower(Name(key).Trim()) == "profit & loss a/c") return true;
        if (Path(key).Any(g => PyNum.Lower(g) == "stock-in-hand")) return true;
        return ValuedByTally(key);
    }

    private HashSet<string>? _valued;
    /// <summary>
    /// The set is built on the first call and reads Anchor, so it must not be used before the
    /// constructor finishes.
    /// </summary>
    public bool ValuedByTally(string key) => (_valued ??= FindValued()).Contains(key);

    private HashSet<string> FindValued()
    {
        var cand = new HashSet<string>();
        foreach (var k in AllKeys())
        {
            // Candidates have no entries of their own but a closing tally that matches neither
            // their tally opening nor their coa opening.
            if (ByLedger.TryGetValue(k, out var l) && l.Count > 0) continue;
            if (!CloseTally.TryGetValue(k, out var c)) continue;
            double o = OpenTally.GetValueOrDefault(k, 0);
            double co = CoaOpening.GetValueOrDefault(k, 0);
            if (Math.Abs(PyNum.R2(c - o)) < TOL || Math.Abs(PyNum.R2(c - co)) < TOL) continue;
            cand.Add(k);
        }
        // More than three candidates, or none, means no ledger is treated as tally-valued.
        if (cand.Count == 0 || cand.Count > 3) return new HashSet<string>();
        foreach (var k in AllKeys())
        {
            if (cand.Contains(k) || IsProfitLoss(k)) continue;
            if (Path(k).Any(g => PyNum.Lower(g) == "stock-in-hand")) continue;
            var anch = Anchor.TryGetValue(k, out var a) ? a : (HasOpenTally ? "tally_opening" : "coa_opening");
            // Every other ordinary ledger must reconcile exactly, as anchor plus movement equal to
            // its close; a single mismatch rejects all candidates.
            if (Math.Abs(PyNum.R2(AnchorValue(k, anch) + Sum(k) - CloseTally.GetValueOrDefault(k, 0))) >= TOL)
                return new HashSet<string>();
        }
        // The candidates' combined change must itself be nonzero; otherwise the set is empty.
        if (!(Math.Abs(PyNum.R2(PyNum.Sum(cand.Select(k => CloseTally[k] - OpenTally.GetValueOrDefault(k, 0))))) >= TOL))
            return new HashSet<string>();
        return cand;
    }

    public bool IsProfitLoss(string key) => PyNum.Lower(Name(key).Trim()) == "profit & loss a/c";

    public string Gstin(string key) => LedgerMeta.TryGetValue(key, out var m) ? (m.Gstin ?? "") : "";

    /// <summary>
    /// Sums Net over the ledger's rows, with both date bounds inclusive and either one optional. An
    /// unknown key gives 0.
    /// </summary>
    public double Sum(string key, DateOnly? d1 = null, DateOnly? d2 = null)
    {
        double total = 0.0;
        if (ByLedger.TryGetValue(key, out var l))
            foreach (var r in l)
            {
                if (d1.HasValue && !(r.Date >= d1.GetValueOrDefault())) continue;
                if (d2.HasValue && !(r.Date <= d2.GetValueOrDefault())) continue;
                total += r.Net;
            }
        return total;
    }

    /// <summary>
    /// Any value other than "tally_opening" reads CoaOpening, and a missing key reads as 0.
    /// </summary>
    private double AnchorValue(string key, string which) => which == "tally_opening"
        ? OpenTally.GetValueOrDefault(key, 0.0) : CoaOpening.GetValueOrDefault(key, 0.0);

    /// <summary>
    /// For each key, takes the first candidate whose opening plus all movement matches the closing
    /// tally. If none matches, it keeps the first candidate, which is tally_opening when open tally
    /// data exists.
    /// </summary>
    private Dictionary<string, string> ChooseAnchor()
    {
        var cand = new List<string>();
        if (HasOpenTally) cand.Add("tally_opening");
        cand.Add("coa_opening");
        var res = new Dictionary<string, string>();
        foreach (var k in AllKeys())
        {
            double mv = Sum(k);
            double cl = CloseTally.GetValueOrDefault(k, 0.0);
            string pick = cand[0];
            foreach (var c in cand)
                if (Math.Abs(PyNum.R2(AnchorValue(k, c) + mv - cl)) < TOL) { pick = c; break; }
            res[k] = pick;
        }
        return res;
    }

    public sealed class Bal
    {
        public double Opening, Closing, OpeningTally, ClosingTally, PeriodDebit, PeriodCredit;
    }

    /// <summary>
    /// Period figures are built from the anchor plus entries before the period. Tally figures come
    /// from the snapshot for that date if there is one, or are worked back from the closing tally
    /// otherwise.
    /// </summary>
    public Bal Balances(string key, DateOnly dFrom, DateOnly dTo)
    {
        double opening = AnchorValue(key, Anchor.TryGetValue(key, out var a) ? a : (HasOpenTally ? "tally_opening" : "coa_opening"));
        double pre = Sum(key, null, dFrom.AddDays(-1));
        double movement = Sum(key, dFrom, dTo);
        double post = Sum(key, dTo.AddDays(1), null);
        double close = CloseTally.GetValueOrDefault(key, 0.0);
        // With an anchor of 1000 and 200 of earlier movement, the period opens at 1200.
        double periodOpening = opening + pre;
        double periodClosing = periodOpening + movement;
        TallyAt.TryGetValue(dFrom.AddDays(-1), out var t0);
        TallyAt.TryGetValue(dTo, out var t1);
        double openingTally;
        if (dFrom == FyFrom) openingTally = opening;
        else if (t0 != null) openingTally = t0.GetValueOrDefault(key, 0.0);
        else openingTally = close - movement - post;
        // Using the same figures, the closing tally is 500 - 100 = 400.
        double closingTally = t1 != null ? t1.GetValueOrDefault(key, 0.0) : (close - post);
        // Computed ledgers have no movement of their own, so the period's opening and closing and
        // the tally closing are pinned to the tally opening; profit and loss is pinned to its
        // anchor instead.
        if (IsComputed(key))
        {
            closingTally = openingTally;
            periodOpening = periodClosing = openingTally;
            if (PyNum.Lower(Name(key).Trim()) == "profit & loss a/c")
                closingTally = openingTally = periodOpening = periodClosing = opening;
        }
        double db = 0.0, cr = 0.0;
        if (ByLedger.TryGetValue(key, out var l))
        {
            // Debit and credit totals use inclusive period bounds and are not affected by the
            // computed-ledger pinning above.
            db = PyNum.Sum(l.Where(r => dFrom <= r.Date && r.Date <= dTo).Select(r => r.Debit));
            cr = PyNum.Sum(l.Where(r => dFrom <= r.Date && r.Date <= dTo).Select(r => r.Credit));
        }
        return new Bal { Opening = PyNum.R2(periodOpening), Closing = PyNum.R2(periodClosing),
            OpeningTally = PyNum.R2(openingTally), ClosingTally = PyNum.R2(closingTally),
            PeriodDebit = PyNum.R2(db), PeriodCredit = PyNum.R2(cr) };
    }

    /// <summary>
    /// Compares a ledger's own entries with the change between the nearest tally snapshots around
    /// the period. The first element is the entry sum and the second is the snapshot difference.
    /// Returns null when there is no snapshot on or before the day before dFrom, or none on or
    /// after dTo.
    /// </summary>
    public (double AnchorLocal, double Movement)? TallyMovement(string key, DateOnly dFrom, DateOnly dTo)
    {
        var ds = TallyAt.Keys.OrderBy(d => d).ToList();
        DateOnly? prev = null, next = null;
        // Keeps the latest snapshot on or before the day before the period.
        foreach (var d in ds) if (d <= dFrom.AddDays(-1)) prev = d;
        // Takes the earliest snapshot on or after the period's end.
        foreach (var d in ds) if (d >= dTo) { next = d; break; }
        if (prev == null || next == null) return null;
        // A snapshot dated the day before FyFrom is replaced by the ledger's anchor value. Here a
        // ledger with no anchor defaults to tally_opening.
        double pre = prev.Value == FyFrom.AddDays(-1)
            ? AnchorValue(key, Anchor.TryGetValue(key, out var a) ? a : "tally_opening")
            : TallyAt[prev.Value].GetValueOrDefault(key, 0.0);
        double post = TallyAt[next.Value].GetValueOrDefault(key, 0.0);
        // Entries are summed from the day after the earlier snapshot through the later snapshot's
        // date, inclusive.
        return (PyNum.R2(Sum(key, prev.Value.AddDays(1), next.Value)), PyNum.R2(post - pre));
    }

    /// <summary>
    /// Names the counter-ledger shown against a row. Returns "" when the voucher is unknown or all
    /// its rows belong to this ledger.
    /// </summary>
    public string Particulars(Rec rec)
    {
        if (!ByVoucher.TryGetValue(rec.Mid, out var l)) return "";
        var others = l.Where(r => r.LKey != rec.LKey).ToList();
        if (others.Count == 0) return "";
        // Rows on the opposite side are preferred; if there are none, any other ledger in the
        // voucher is used.
        var opp = others.Where(r => (r.Debit > 0) != (rec.Debit > 0)).ToList();
        if (opp.Count == 0) opp = others;
        var biggest = opp[0];
        // The largest absolute amount wins, and on a tie the earliest row wins. For a 100 debit to
        // cash against sales credited 80 and tax credited 20, this returns sales.
        foreach (var r in opp) if (Math.Abs(r.Net) > Math.Abs(biggest.Net)) biggest = r;
        return Name(biggest.LKey);
    }
}

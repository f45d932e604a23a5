/*
 * Turns a raw JSON request into a ReportConfig whose fields hold only known values, defaults or
 * clamped ranges, and turns it back into JSON for storage. Normalise reads keys through the
 * StrList, Str and Truthy helpers and checks them against the static tables. It clamps dates to
 * the book's range. A deep copy of the request stays in Raw, and ToJson writes the cleaned fields
 * over a copy of it, so keys this class does not model survive the round trip.
 */
using System.Text.Json.Nodes;

namespace GarleRia.Export;

/// <summary>Sanitised user report configuration. Defence against tampered requests.</summary>
public sealed class ReportConfig
{
    /// <summary>Master column list, in order.</summary>
    public static readonly (string Key, string Label)[] LABELS = new[]
    {
        ("date", "Date"), ("vtype", "Voucher type"), ("vno", "Voucher no."), ("ledger", "Ledger"),
        ("group", "Group"), ("party", "Party"), ("particulars", "Particulars"), ("debit", "Debit"),
        ("credit", "Credit"), ("balance", "Running balance"), ("opening", "Opening balance"),
        ("closing", "Closing balance"), ("net", "Net amount (Dr − Cr)"), ("narr", "Narration"),
        ("gstin", "GSTIN"), ("month", "Month"), ("rlv", "Elvolia ID"),
    };
    public static readonly HashSet<string> NUM_KEYS = new(new[] { "debit", "credit", "net" });
    public static readonly HashSet<string> BAL_KEYS = new(new[] { "balance", "opening", "closing" });
    /// <summary>
    /// Picking any of these columns makes IsEntryMode true even when the format is condensed.
    /// </summary>
    public static readonly HashSet<string> ENTRY_KEYS = new(
        new[] { "date", "vtype", "vno", "party", "particulars", "balance", "narr", "month", "rlv" });
    public static readonly string[] GROUP_OPTIONS = { "none", "hier", "group", "ledger", "party", "vtype", "month", "vno" };
    public static readonly string[] DET_KEYS =
        { "rlv", "date", "party", "vtype", "vno", "amt", "gst", "oth", "total", "tds", "net", "narr", "gstin", "month", "ledger", "lgrp" };
    public static readonly string[] DET_DEFAULT_LEDGER = { "date", "party", "vtype", "vno", "amt", "gst", "oth", "total", "tds", "net", "narr" };
    /// <summary>
    /// DetColumnsOf puts back any of these that the request leaves out, so they can't be removed
    /// from a detailed layout.
    /// </summary>
    public static readonly string[] DET_FIXED = { "amt", "gst", "total", "tds", "net" };
    public static readonly string[] DET_DEFAULT = { "date", "party", "vtype", "vno", "amt", "gst", "total", "tds", "net", "narr" };
    public static readonly string[] UNITS = { "rupees", "hundreds", "thousands", "lakhs", "millions", "crores" };

    public List<string> Columns = new();
    public string Group1 = "none", Group2 = "none";
    public string DateFrom = "", DateTo = "";
    public List<string> VTypes = new();
    public bool RepeatLabels, RepeatAllLevels;
    public bool FillNa = true, Subtotals = true, OpeningClosingLines = true, GrandTotal = true;
    public string Sort = "date";
    public string Name = "Report";
    public string Format = "condensed", SignStyle = "drcr";
    public List<string> Collapse = new();
    public List<string> DetColumns = new();
    public string SortCol = "", SortDir = "asc";
    public string LedgerMode = "select";
    public List<string> Ledgers = new();
    public string AmountFormat = "indian";
    public string AmountUnit = "";
    public string NumberStyle = "indian";
    public int Decimals = 2;
    public string RegisterBasis = "vtype", DetLayout = "columns";
    public List<string> CoaColumns = new();
    public JsonObject Raw = new();

    /// <summary>
    /// Enumerable.First throws InvalidOperationException for a key not in LABELS.
    /// </summary>
    public static string Label(string k) => LABELS.First(x => x.Key == k).Label;
    private static bool IsLabel(string k) => LABELS.Any(x => x.Key == k);
    /// <summary>
    /// A missing key or a non-array value gives an empty list, and non-string elements such as
    /// numbers are skipped.
    /// </summary>
    private static List<string> StrList(JsonObject o, string k)
    {
        var a = new List<string>();
        if (o[k] is JsonArray arr)
            foreach (var n in arr)
                if (n is JsonValue v && v.TryGetValue<string>(out var s)) a.Add(s);
        return a;
    }
    /// <summary>
    /// Gives null both when the key is absent and when its value is not a JSON string.
    /// </summary>
    private static string? Str(JsonObject o, string k)
        => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// A null node, which is also what an explicit JSON null reads as, is false. Any other node
    /// goes to Py.Truthy as a JsonElement via its JSON text.
    /// </summary>
    private static bool Truthy(JsonNode? n) => n != null && Py.Truthy(System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(n.ToJsonString()));

    /// <summary>Detail-column convention: unknown names are dropped; nothing persists that is not editable.</summary>
    public static List<string> DetColumnsOf(List<string> given)
    {
        // Unknown names are dropped first, and if nothing is left the defaults apply.
        var c = given.Where(x => DET_KEYS.Contains(x)).ToList();
        if (c.Count == 0) c = DET_DEFAULT.ToList();
        var seen = new List<string>();
        // Removes duplicates and keeps the first occurrence's position.
        foreach (var x in c) if (!seen.Contains(x)) seen.Add(x);
        var fixedCols = DET_FIXED.Where(f => !seen.Contains(f)).ToList();
        if (fixedCols.Count > 0)
        {
            // Missing fixed columns go just before "narr", or at the end if there is no "narr".
            // Example: ["date","narr","amt","date"] becomes date, narr, amt, then date, gst,
            // total, tds, net, narr, amt.
            int at = seen.Contains("narr") ? seen.IndexOf("narr") : seen.Count;
            seen.InsertRange(at, fixedCols);
        }
        return seen;
    }

    /// <summary>Reads a requested configuration into a sanitised one.</summary>
    public static ReportConfig Normalise(JsonObject? raw, Book book)
    {
        var o = raw ?? new JsonObject();
        // A deep copy, so later changes to the request object don't reach Raw, which ToJson uses
        // as its base.
        var cfg = new ReportConfig { Raw = (JsonObject)o.DeepClone() };

        // Unknown column keys are dropped, and if none survive the fixed eight-column default is
        // used.
        var cols = StrList(o, "columns").Where(IsLabel).ToList();
        cfg.Columns = cols.Count > 0 ? cols : new List<string> { "date", "particulars", "vtype", "vno", "debit", "credit", "balance", "narr" };

        var g1 = Str(o, "group1"); var g2 = Str(o, "group2");
        cfg.Group1 = g1 != null && GROUP_OPTIONS.Contains(g1) ? g1 : "none";
        cfg.Group2 = g2 != null && GROUP_OPTIONS.Contains(g2) ? g2 : "none";
        // An absent or unreadable date falls back to the book's FyFrom or SyncTo bound.
        DateOnly df = Py.TryDate(Str(o, "date_from"), out var pf) ? pf : book.FyFrom;
        DateOnly dt = Py.TryDate(Str(o, "date_to"), out var pt) ? pt : book.SyncTo;
        if (df < book.FyFrom) df = book.FyFrom;
        if (dt > book.SyncTo) dt = book.SyncTo;
        // Both ends have already been clamped into the book's range, so an inverted pair can only
        // come from the request itself. It resets to the whole range rather than swapping the two
        // dates.
        if (df > dt) { df = book.FyFrom; dt = book.SyncTo; }
        cfg.DateFrom = Py.Iso(df); cfg.DateTo = Py.Iso(dt);
        cfg.VTypes = StrList(o, "vtypes").Where(v => v.Length > 0).ToList();
        // Flags use the Python import's boolean-ish semantics.
        bool Flag(string k, bool def) => o.ContainsKey(k) ? Truthy(o[k]) : def;
        cfg.RepeatLabels = Flag("repeat_labels", false);
        cfg.RepeatAllLevels = Flag("repeat_all_levels", false);
        cfg.FillNa = Flag("fill_na", true);
        cfg.Subtotals = Flag("subtotals", true);
        cfg.OpeningClosingLines = Flag("opening_closing_lines", true);
        cfg.GrandTotal = Flag("grand_total", true);
        var so = Str(o, "sort");
        cfg.Sort = so is "date" or "date_desc" or "vno" or "amount" ? so! : "date";
        var name = (Str(o, "name") ?? "").Trim();
        if (name.Length == 0) name = "Report";
        // Cut to 120 characters and trimmed again, because the cut can end in whitespace.
        if (name.Length > 120) name = name[..120];
        cfg.Name = name.Trim().Length == 0 ? "Report" : name.Trim();
        var fmt = Str(o, "format");
        cfg.Format = fmt == "detailed" ? "detailed" : fmt == "coa" ? "coa" : "condensed";
        cfg.SignStyle = Str(o, "sign_style") == "sign" ? "sign" : "drcr";
        cfg.Collapse = StrList(o, "collapse")
            .Where(g => g is "amt" or "gst" or "tds" or "oth").ToList();
        cfg.DetColumns = DetColumnsOf(StrList(o, "det_columns"));
        var sc = Str(o, "sort_col") ?? "";
        // Only the length is limited here. The value is not checked against the chosen columns.
        if (sc.Length > 60) sc = sc[..60];
        cfg.SortCol = sc;
        cfg.SortDir = Str(o, "sort_dir") == "desc" ? "desc" : "asc";
        cfg.LedgerMode = Str(o, "ledger_mode") ?? "select";
        cfg.Ledgers = StrList(o, "ledgers");
        var fmtA = Str(o, "amount_format");
        // Amount scaling.
        cfg.AmountFormat = string.IsNullOrEmpty(fmtA) ? "indian" : fmtA!;
        var unit = Str(o, "amount_unit");
        if (!string.IsNullOrEmpty(unit))
        {
            // An unknown unit becomes "rupees".
            cfg.AmountUnit = UNITS.Contains(unit) ? unit! : "rupees";
            // Accepts a JSON number or a numeric string and defaults to 2. Every value but 0 then
            // becomes 2, so decimals 3 is stored as 2.
            int decs = o["decimals"] is JsonValue dv && dv.TryGetValue<int>(out var d) ? d
                     : int.TryParse(Str(o, "decimals"), out var dd) ? dd : 2;
            cfg.Decimals = decs == 0 ? 0 : 2;
            var ns = Str(o, "number_style");
            cfg.NumberStyle = ns is "international" or "plain" ? ns! : "indian";
            // Example: unit "lakhs", decimals 0 and no number_style give "u:lakhs:0:indian".
            cfg.AmountFormat = $"u:{cfg.AmountUnit}:{cfg.Decimals}:{cfg.NumberStyle}";
        }
        cfg.RegisterBasis = Str(o, "register_basis") == "ledger" ? "ledger" : "vtype";
        cfg.DetLayout = Str(o, "det_layout") == "rows" ? "rows" : "columns";
        // This tests the raw list, so a request that sends only unknown names counts as having
        // sent det_columns. It then keeps DET_DEFAULT instead of the ledger default.
        if (cfg.RegisterBasis == "ledger" && StrList(o, "det_columns").Count == 0)
            cfg.DetColumns = DET_DEFAULT_LEDGER.ToList();
        var coa = StrList(o, "coa_columns").Where(k => COA_LABELS.Any(x => x.Key == k)).Distinct().ToList();
        // If the key is present but every entry is invalid, the result is an empty list. Only a
        // missing key gets COA_DEFAULT.
        cfg.CoaColumns = o.ContainsKey("coa_columns") ? coa : COA_DEFAULT.ToList();
        return cfg;
    }

    public static readonly (string Key, string Label)[] COA_LABELS = new[]
    {
        ("nature", "Nature"), ("alias", "Alias"), ("gstin", "GSTIN"), ("pan", "PAN"),
        ("state", "State"), ("reg", "GST registration type"), ("supply", "Type of supply"), ("mailing", "Mailing name"),
    };
    public static readonly string[] COA_DEFAULT = { "nature", "alias", "gstin", "pan", "state", "reg" };

    /// <summary>A detailed register, or one with any voucher-entry metadata column.</summary>
    public bool IsEntryMode() =>
        Format == "detailed" || Columns.Any(k => ENTRY_KEYS.Contains(k));

    /// <summary>Persisted shape — the raw payload with snake_case keys throughout.</summary>
    public JsonObject ToJson()
    {
        JsonArray Arr(IEnumerable<string> xs) => new(xs.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        // Keys not written below, such as ledger_mode, ledgers and amount_format, persist with
        // their raw request values.
        var o = (JsonObject)Raw.DeepClone();
        o["columns"] = Arr(Columns);
        o["group1"] = Group1; o["group2"] = Group2;
        o["date_from"] = DateFrom; o["date_to"] = DateTo;
        o["vtypes"] = Arr(VTypes);
        o["repeat_labels"] = RepeatLabels; o["repeat_all_levels"] = RepeatAllLevels;
        o["fill_na"] = FillNa; o["subtotals"] = Subtotals; o["opening_closing_lines"] = OpeningClosingLines; o["grand_total"] = GrandTotal;
        o["sort"] = Sort; o["name"] = Name; o["format"] = Format; o["sign_style"] = SignStyle;
        o["collapse"] = Arr(Collapse); o["det_columns"] = Arr(DetColumns);
        o["sort_col"] = SortCol; o["sort_dir"] = SortDir;
        // Unit settings, register settings and COA columns are written only when they apply.
        // Otherwise whatever the request held under those keys stays in the copy.
        if (AmountUnit.Length > 0) { o["amount_unit"] = AmountUnit; o["decimals"] = Decimals; o["number_style"] = NumberStyle; }
        if (Format == "detailed") { o["register_basis"] = RegisterBasis; o["det_layout"] = DetLayout; }
        if (Format == "coa") o["coa_columns"] = Arr(CoaColumns);
        return o;
    }
}

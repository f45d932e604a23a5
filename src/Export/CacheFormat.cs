/*
 * Turns one financial year's cached accounting data into a versioned JSON byte array and reads it
 * back. ToBytes walks the in-memory lists in order and writes one section each with a
 * Utf8JsonWriter. FromBytes parses with JsonDocument and returns null unless "v" is 3, then
 * rebuilds every section it finds, treating most as optional. Entries are stored as positional
 * arrays, so the column order written in ToBytes and read in FromBytes must stay in step.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarleRia.Export;

/// <summary>
/// One transaction line: Dr / Cr account, amount, and the voucher's identity
/// and party.
/// </summary>
public sealed class Line
{
    /// <summary>
    /// Written as the number 1 for true and 0 for false; on read any nonzero value means true.
    /// </summary>
    public bool Dr;
    public double Amt;
    public string Mid = "";    // voucher identifier
    public string Date = "";
    public string VType = "";
    public string VNo = "";
    public string Party = "";
    public string Narr = "";
    public string Ledger = "";
}

/// <summary>
/// ToBytes persists every field here except Lines, so a chunk read back by FromBytes always has an
/// empty Lines list.
/// </summary>
public sealed class ChunkMeta
{
    public bool Verified;
    public List<Line> Lines = new();
    /// <summary>
    /// Null is written as an explicit JSON null, and on read any value that is not an object also
    /// comes back as null.
    /// </summary>
    public Dictionary<string, string>? Ids;
    /// <summary>
    /// Reads back as 0 when the property is absent.
    /// </summary>
    public int Unreadable;
    // Position + range are self-describing so merge can verify coverage
    // regardless of chunk count or granularity.
    public int Start;
    public int Count;
    public string From = "";
    public string To = "";
    /// <summary>
    /// FromBytes reads this through S, so a missing "method" yields "" rather than this default.
    /// </summary>
    public string Method = "collection";   // collection | collection+days
}

/// <summary>
/// Everything the connector knows about one FY, in memory, strongly typed.
/// Stored on disk as the JSON document written by <see cref="ToBytes"/>.
/// </summary>
public sealed class YearData
{
    public string Company = "", FyFrom = "", SyncTo = "", SyncedAt = "";
    /// <summary>
    /// Written as a JSON object keyed by group name; EnumerateObject returns properties in document
    /// order, so list order survives a round trip.
    /// </summary>
    public List<(string Name, string Parent)> Groups = new();
    public List<(string Name, string Parent, double CoaOpening, string Gstin)> Ledgers = new();
    public List<(string Ledger, double Bal)> OpenTally = new();
    public List<(string Ledger, double Bal)> CloseTally = new();
    /// <summary>
    /// Each day's balances become a nested object under "tally_at", keyed by Day.
    /// </summary>
    public List<(string Day, List<(string Ledger, double Bal)> Bals)> TallyAt = new();
    public List<ChunkMeta> Chunks = new();
    public List<Line> Entries = new();      // global order: chunks merged in data-range order
    public List<(string Mid, string LastTagged)> Tags = new();
    public Dictionary<string, Dictionary<string, string>> LedgerInfo = new(StringComparer.Ordinal); // ledger → {alias, mailing, pan, state, reg, supply}
    /// <summary>
    /// Copied verbatim into the output by WriteTo and rebuilt from raw text on read.
    /// </summary>
    public JsonArray Issues = new();

    /// <summary>
    /// Writes the year as a versioned JSON document (v = 3). Each entry is an
    /// array of its string fields followed by Dr as 0/1 and the amount.
    /// </summary>
    public byte[] ToBytes()
    {
        using var ms = new MemoryStream();
        // The inner using disposes the writer, flushing its buffered output, before ms.ToArray
        // runs; reading the stream inside this block could return incomplete JSON.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteNumber("v", 3);
            w.WriteString("company", Company);
            w.WriteString("fy_from", FyFrom);
            w.WriteString("sync_to", SyncTo);
            w.WriteString("synced_at", SyncedAt);
            w.WriteStartObject("groups");   // group → parent group
            foreach (var (n, p) in Groups) w.WriteString(n, p);
            w.WriteEndObject();
            w.WriteStartObject("ledgers");  // ledger → {parent, coa_opening, gstin}
            foreach (var (n, p, o, g) in Ledgers)
            {
                w.WriteStartObject(n);
                w.WriteString("parent", p); w.WriteNumber("coa_opening", o);
                w.WriteString("gstin", g);
                w.WriteEndObject();
            }
            w.WriteEndObject();
            WriteTally(w, "open_tally", OpenTally);
            WriteTally(w, "close_tally", CloseTally);
            w.WriteStartObject("tally_at");
            foreach (var (n, b) in TallyAt) WriteTally(w, n, b);
            w.WriteEndObject();
            w.WriteStartArray("chunks");
            foreach (var c in Chunks)
            {
                w.WriteStartObject();
                w.WriteString("from", c.From); w.WriteString("to", c.To);
                w.WriteBoolean("verified", c.Verified); w.WriteString("method", c.Method);
                // A null Ids is kept distinct from an empty one: null is written as JSON null,
                // while an empty dictionary becomes {}.
                if (c.Ids is null) w.WriteNull("ids");
                else { w.WriteStartObject("ids"); foreach (var p in c.Ids) w.WriteString(p.Key, p.Value); w.WriteEndObject(); }
                w.WriteNumber("unreadable", c.Unreadable);
                w.WriteNumber("start", c.Start); w.WriteNumber("count", c.Count);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("entries");
            foreach (var e in Entries)
            {
                w.WriteStartArray();
                w.WriteStringValue(e.Mid); w.WriteStringValue(e.Date); w.WriteStringValue(e.VType);
                w.WriteStringValue(e.VNo); w.WriteStringValue(e.Party); w.WriteStringValue(e.Narr);
                // Dr goes out as a number rather than a JSON boolean, and FromBytes reads that
                // column with GetInt32.
                w.WriteStringValue(e.Ledger); w.WriteNumberValue(e.Dr ? 1 : 0); w.WriteNumberValue(e.Amt);
                w.WriteEndArray();
            }
            w.WriteEndArray();
            w.WriteStartObject("tags"); // mid → last_tagged_at
            foreach (var (m, t) in Tags) w.WriteString(m, t);
            w.WriteEndObject();
            w.WriteStartObject("ledger_info"); // ledger → {alias, mailing, pan, state, reg, supply}
            foreach (var p in LedgerInfo) { w.WriteStartObject(p.Key); foreach (var f in p.Value) w.WriteString(f.Key, f.Value); w.WriteEndObject(); }
            w.WriteEndObject();
            w.WritePropertyName("issues"); Issues.WriteTo(w);
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Writes a balance list as an object of ledger to balance, for example [("Cash", 500.5)]
    /// becomes {"Cash":500.5}; JsonTally reverses this.
    /// </summary>
    static void WriteTally(Utf8JsonWriter w, string name, List<(string L, double Bal)> b)
    { w.WriteStartObject(name); foreach (var p in b) w.WriteNumber(p.L, p.Bal); w.WriteEndObject(); }

    /// <summary>
    /// Returns null only for a missing or different version; malformed JSON makes
    /// JsonDocument.Parse throw, and chunks without start or count make GetProperty throw.
    /// </summary>
    public static YearData? FromBytes(byte[] bytes)
    {
        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;
        // GetInt32 throws if "v" is present but not an integer, so only a numeric 3 gets past this
        // check.
        if (!root.TryGetProperty("v", out var v) || v.GetInt32() != 3) return null; // unknown format version
        var intern = new Dictionary<string, string>(StringComparer.Ordinal); // dedupe repeated strings
        // Maps null to "", stores the first instance of each text and returns that instance
        // afterwards, so repeated field values share one string within this call.
        string Intern(string? s) { s ??= ""; return intern.TryGetValue(s, out var e) ? e : intern[s] = s; }
        // Missing or non-string properties give "" instead of throwing.
        static string S(JsonElement e, string k) => e.TryGetProperty(k, out var v2) && v2.ValueKind == JsonValueKind.String ? v2.GetString() ?? "" : "";
        var d = new YearData
        {
            Company = S(root, "company"), FyFrom = S(root, "fy_from"),
            SyncTo = S(root, "sync_to"), SyncedAt = S(root, "synced_at")
        };
        if (root.TryGetProperty("groups", out var gg))
            foreach (var p in gg.EnumerateObject()) d.Groups.Add((p.Name, p.Value.GetString() ?? ""));
        if (root.TryGetProperty("ledgers", out var ll))
            foreach (var p in ll.EnumerateObject())
                d.Ledgers.Add((p.Name, S(p.Value, "parent"),
                    p.Value.TryGetProperty("coa_opening", out var co) ? co.GetDouble() : 0, S(p.Value, "gstin")));
        if (root.TryGetProperty("open_tally", out var ot)) d.OpenTally = JsonTally(ot);
        if (root.TryGetProperty("close_tally", out var ct)) d.CloseTally = JsonTally(ct);
        if (root.TryGetProperty("tally_at", out var ta))
            foreach (var p in ta.EnumerateObject()) d.TallyAt.Add((p.Name, JsonTally(p.Value)));
        if (root.TryGetProperty("chunks", out var ch))
            foreach (var c in ch.EnumerateArray())
            {
                Dictionary<string, string>? ids = null;
                // Ids stays null unless "ids" is an object, matching the null written by ToBytes.
                if (c.TryGetProperty("ids", out var idsv) && idsv.ValueKind == JsonValueKind.Object)
                {
                    ids = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Keys are interned but values are not.
                    foreach (var p in idsv.EnumerateObject()) ids[Intern(p.Name)] = p.Value.GetString() ?? "";
                }
                d.Chunks.Add(new ChunkMeta
                {
                    From = S(c, "from"), To = S(c, "to"), Method = S(c, "method"),
                    Verified = c.TryGetProperty("verified", out var vf) && vf.ValueKind == JsonValueKind.True,
                    Ids = ids,
                    Unreadable = c.TryGetProperty("unreadable", out var un) ? un.GetInt32() : 0,
                    Start = c.GetProperty("start").GetInt32(), Count = c.GetProperty("count").GetInt32()
                });
            }
        // Each entry must be an array of at least nine items in the column order ToBytes writes; a
        // shorter array makes the indexer throw.
        if (root.TryGetProperty("entries", out var en))
            foreach (var t in en.EnumerateArray())
            {
                // col 0=mid 1=date 2=type 3=num 4=party 5=narr 6=ledger 7=dr(0/1) 8=amt
                d.Entries.Add(new Line
                {
                    Mid = Intern(t[0].GetString()), Date = Intern(t[1].GetString()),
                    VType = Intern(t[2].GetString()), VNo = Intern(t[3].GetString()),
                    Party = Intern(t[4].GetString()), Narr = Intern(t[5].GetString()),
                    Ledger = Intern(t[6].GetString()), Dr = t[7].GetInt32() != 0, Amt = t[8].GetDouble()
                });
            }
        if (root.TryGetProperty("tags", out var tg))
            foreach (var p in tg.EnumerateObject()) d.Tags.Add((p.Name, p.Value.GetString() ?? ""));
        // A ledger_info value that is not an object is ignored and LedgerInfo stays empty.
        if (root.TryGetProperty("ledger_info", out var li) && li.ValueKind == JsonValueKind.Object)
            foreach (var p in li.EnumerateObject())
                d.LedgerInfo[p.Name] = p.Value.EnumerateObject().ToDictionary(f => f.Name, f => f.Value.GetString() ?? "", StringComparer.Ordinal);
        if (root.TryGetProperty("issues", out var iss) && iss.ValueKind == JsonValueKind.Array)
            d.Issues = JsonNode.Parse(iss.GetRawText())!.AsArray();
        return d;
    }

    /// <summary>
    /// Same rule as the local S in FromBytes: "" for a missing or non-string property.
    /// </summary>
    internal static string JS(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// A non-object element gives an empty list; otherwise, for example, {"Cash":500.5} becomes
    /// [("Cash", 500.5)] in document order.
    /// </summary>
    internal static List<(string, double)> JsonTally(JsonElement e) =>
        e.ValueKind != JsonValueKind.Object ? new() : e.EnumerateObject().Select(p => (p.Name, p.Value.GetDouble())).ToList();
}

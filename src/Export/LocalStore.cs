using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarleRia.Export;

/// <summary>
/// This machine's own working copy of Export Reports data: one compressed,
/// optionally DPAPI-protected file per company and financial year, plus
/// one file per company holding that company's Elvolia ID assignments.
/// </summary>
public static class LocalStore
{
    /// <summary>Marks a file as one of this store's sealed files.</summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("RLVX3");

    /// <summary>The book files live here, under the connector folder.</summary>
    public static string Root => Path.Combine(CredentialStore.GetConnectorDir(), "export-data");

    /// <summary>One folder per company. A short readable stem, then a hash,
    /// so two companies can neither collide on a name nor share one folder.</summary>
    public static string CompanyDir(string company)
    {
        // Every non-letter, non-digit becomes '_' and edge underscores are trimmed, so the stem is
        // safe as a folder name; a name with no letters or digits gives an empty stem and the
        // folder is the hash alone.
        var stem = new string((company ?? "").Select(ch => char.IsLetterOrDigit(ch) ? ch : '_')
            .ToArray()).Trim('_');
        if (stem.Length > 40) stem = stem[..40];
        // The hash is of the trimmed, lower-cased name, so "Acme " and "acme" share a folder while
        // the stem alone could not keep distinct names apart.
        var hash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes((company ?? "").Trim().ToLowerInvariant())))[..10];
        return Path.Combine(Root, (stem.Length > 0 ? stem + "-" : "") + hash);
    }

    private static string FyPath(string company, int fyStart)
        => Path.Combine(CompanyDir(company), $"FY{fyStart}.dat");
    private static string TagsPath(string company)
        => Path.Combine(CompanyDir(company), "elvolia-ids.dat");

    // -------- sealing (compression + best-effort DPAPI) --------

    private static readonly object Gate = new();

    private static byte[] Seal(byte[] plain)
    {
        using var gz = new MemoryStream();
        // The gzip stream is disposed before ToArray so its final block and trailer are flushed;
        // leaveOpen keeps the MemoryStream usable.
        using (var g = new GZipStream(gz, CompressionLevel.Optimal, true)) g.Write(plain, 0, plain.Length);
        var body = gz.ToArray();
        // The flag is recorded per file so Open knows whether to unprotect, regardless of what
        // this machine supports when reading.
        bool prot = DataProtection.IsSupported;
        var protectedBody = prot ? DataProtection.Protect(body) : body;
        var outp = new byte[Magic.Length + 1 + protectedBody.Length];
        Magic.CopyTo(outp, 0);
        outp[Magic.Length] = prot ? (byte)1 : (byte)0;
        protectedBody.CopyTo(outp, Magic.Length + 1);
        return outp;
    }

    private static byte[] Open(byte[] sealedBytes)
    {
        // A file must hold the marker plus the flag byte plus at least one body byte; anything
        // shorter or with another marker is rejected before any decompression.
        if (sealedBytes.Length <= Magic.Length + 1
            || !sealedBytes.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("Not a Elvolia export data file.");
        var body = sealedBytes.AsSpan(Magic.Length + 1).ToArray();
        // Flag 1 means the body was protected when sealed, so it must be unprotected here; flag 0
        // bodies are read as plain gzip, which lets files written where protection was unavailable
        // still open.
        if (sealedBytes[Magic.Length] == 1) body = DataProtection.Unprotect(body);
        using var gz = new GZipStream(new MemoryStream(body), CompressionMode.Decompress);
        using var outp = new MemoryStream();
        gz.CopyTo(outp);
        return outp.ToArray();
    }

    /// <summary>Write to a temp file, then rename — a crash mid-write can
    /// never leave a half-written book behind.</summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file sits beside the target so the move stays on one volume and replaces the
        // target in a single step.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }

    private static JsonObject? ReadJson(string path)
    {
        if (!File.Exists(path)) return null;
        var node = JsonNode.Parse(Open(File.ReadAllBytes(path)));
        return node?.AsObject();
    }

    // -------- year files --------

    /// <summary>The year's working data (already indexed), or null if there
    /// is no such file — or the file is in an older format or unreadable, in
    /// which case the caller simply does a full re-sync.</summary>
    public static YearData? LoadYear(string company, int fyStart)
    {
        byte[] plain;
        lock (Gate)
        {
            var path = FyPath(company, fyStart);
            if (!File.Exists(path)) return null;
            try { plain = Open(File.ReadAllBytes(path)); }
            catch (Exception e)
            {
                Logger.Warn($"Export Reports: the saved data for '{company}' FY{fyStart} couldn't be read ({e.GetType().Name}); a fresh sync will rebuild it.");
                return null;
            }
        }
        // Decoding runs outside the lock; only the file read needs to be serialised with writers.
        try { return YearData.FromBytes(plain); }
        catch (Exception e)
        {
            Logger.Warn($"Export Reports: the saved data for '{company}' FY{fyStart} is from an older format ({e.GetType().Name}); a fresh sync will rebuild it.");
            return null;
        }
    }

    public static void SaveYear(string company, int fyStart, YearData data)
    {
        var plain = data.ToBytes();
        lock (Gate)
        {
            WriteAtomic(FyPath(company, fyStart), Seal(plain));
            // The cached decoded form of this year is dropped so GetBook re-reads the new file.
            Cache.Remove(Key(company, fyStart));
        }
    }

    public static DateTime? SavedAt(string company, int fyStart)
    {
        var p = FyPath(company, fyStart);
        return File.Exists(p) ? File.GetLastWriteTimeUtc(p) : null;
    }

    /// <summary>Remove a year's book, or all of a company's year books when
    /// no year is given. Returns how many files were removed.</summary>
    public static int Delete(string company, int? fyStart)
    {
        lock (Gate)
        {
            var dir = CompanyDir(company);
            if (!Directory.Exists(dir)) return 0;
            int n = 0;
            if (fyStart.HasValue)
            {
                var p = FyPath(company, fyStart.Value);
                if (File.Exists(p)) { File.Delete(p); n++; }
                Cache.Remove(Key(company, fyStart.Value));
            }
            else
            {
                // The pattern also matches "FY2024.dat.tmp", so leftover temp files are removed
                // and counted.
                foreach (var f in Directory.GetFiles(dir, "FY*.dat*")) { File.Delete(f); n++; }
                foreach (var k in Cache.Keys.Where(k => k.StartsWith(company + "\u0001", StringComparison.Ordinal)).ToList())
                    Cache.Remove(k);
            }
            return n;
        }
    }

    // -------- Elvolia IDs --------

    /// <summary>
    /// Number new vouchers on this computer. Existing tags never change;
    /// a voucher gets its number the first time it is seen. New vouchers
    /// are numbered by first-seen date, then by master id.
    /// Returns tags[masterId] = "RLV-00042" for every voucher given.
    /// </summary>
    public static Dictionary<string,string> AssignTags(string company,
        IEnumerable<(string mid,string date)> vouchers)
    {
        lock (Gate)
        {
            JsonObject? doc = null;
            // An unreadable ID file fails the sync and is left as it is, so the numbers it holds
            // are neither overwritten nor handed out again.
            try { doc = ReadJson(TagsPath(company)); }
            catch (Exception e) { Logger.Warn($"Export Reports: Elvolia ID file unreadable ({e.GetType().Name}); it is left as it is and the sync stops."); throw; }
            var tags = new Dictionary<string,int>(StringComparer.Ordinal);
            var obj = doc?["tags"] as JsonObject;
            if (obj != null) foreach (var kv in obj) tags[kv.Key] = kv.Value!.GetValue<int>();
            // New numbers follow the highest existing one, not the count, so gaps left by earlier
            // sets are never reused; e.g. tags {a:3, b:7} give the next new voucher 8.
            int next = tags.Count > 0 ? tags.Values.Max() : 0;

            var firstSeen = new Dictionary<string,string>(StringComparer.Ordinal);
            // TryAdd keeps the first date given for a repeated master id, so a voucher is dated by
            // its first appearance in the input.
            foreach (var (mid, date) in vouchers) firstSeen.TryAdd(mid, date);
            bool changed = false;
            // Ordering is ordinal on the date string, so dates must share one fixed-width form for
            // this to be chronological; master id breaks ties, making the result repeatable for
            // the same input.
            foreach (var mid in firstSeen.Keys
                .Where(m => !tags.ContainsKey(m))
                .OrderBy(m => firstSeen[m], StringComparer.Ordinal).ThenBy(m => m, StringComparer.Ordinal))
            {
                tags[mid] = ++next; changed = true;
            }
            // The file is rewritten only when a new number was handed out, so a run with only
            // known vouchers leaves it untouched.
            if (changed)
            {
                var store = new JsonObject();
                foreach (var kv in tags) store[kv.Key] = kv.Value;
                WriteAtomic(TagsPath(company), Seal(JsonSerializer.SerializeToUtf8Bytes(
                    new JsonObject { ["tags"] = store })));
            }
            // D5 pads to at least five digits; 42 gives "RLV-00042", while 123456 gives
            // "RLV-123456" without truncation.
            return firstSeen.Keys.ToDictionary(m => m, m => $"RLV-{tags[m]:D5}", StringComparer.Ordinal);
        }
    }

    /// <summary>Writes the known assignments only when the company has no
    /// ID file yet; an existing file is left as it is.</summary>
    public static void SeedTags(string company, IEnumerable<(string mid,int num)> known)
    {
        lock (Gate)
        {
            if (File.Exists(TagsPath(company))) return;
            var store = new JsonObject();
            // Empty ids and non-positive numbers are skipped; if nothing remains no file is
            // written, so a later seed or import can still supply one.
            foreach (var (mid, num) in known) if (!string.IsNullOrEmpty(mid) && num > 0) store[mid] = num;
            if (store.Count == 0) return;
            WriteAtomic(TagsPath(company), Seal(JsonSerializer.SerializeToUtf8Bytes(
                new JsonObject { ["tags"] = store })));
        }
    }

    // -------- the app-client side of the same library --------

    // The decoded form of a year is kept, validated by the file's own write
    // time, so an atomic rewrite of the file invalidates it.
    private static readonly Dictionary<string, (DateTime stamp, Book book, JsonObject analysis)> Cache = new();

    private static string Key(string company, int fy) => company + "\u0001" + fy;

    /// <summary>The saved year for the app-client renderer: the decoded
    /// index and a small analysis summary. Null when the year isn't saved
    /// or isn't in the current format.</summary>
    public static (Book Book, JsonObject Info)? GetBook(string company, int fyStart)
    {
        var stamp = SavedAt(company, fyStart);
        // With no saved file there is nothing to cache or read.
        if (stamp == null) return null;
        lock (Gate)
            if (Cache.TryGetValue(Key(company, fyStart), out var hit) && hit.stamp == stamp.Value)
                return (hit.book, hit.analysis);

        byte[] bytes;
        lock (Gate)
        {
            try { bytes = Open(File.ReadAllBytes(FyPath(company, fyStart))); }
            catch (Exception e)
            {
                Logger.Warn($"Export Reports: the saved data for '{company}' FY{fyStart} couldn't be read ({e.GetType().Name}); a fresh sync will rebuild it.");
                return null;
            }
        }
        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;
        // Only format version 3 is rendered; older or unversioned files give null.
        if (!root.TryGetProperty("v", out var vEl) || vEl.GetInt32() != 3) return null;
        var book = new Book(root);
        var analysis = new JsonObject
        {
            ["synced_at"] = root.TryGetProperty("synced_at", out var sa) ? sa.GetString() : null,
            ["group_count"] = root.TryGetProperty("groups", out var gp)
                && gp.ValueKind == JsonValueKind.Object ? gp.EnumerateObject().Count() : 0,
            ["issues"] = root.TryGetProperty("issues", out var issues)
                ? JsonNode.Parse(issues.GetRawText()) : new JsonArray(),
        };
        lock (Gate)
        {
            // At most three years are kept decoded; reaching the limit clears all entries rather
            // than picking one to evict.
            if (Cache.Count >= 3) Cache.Clear();
            Cache[Key(company, fyStart)] = (stamp.Value, book, analysis);
        }
        return (book, analysis);
    }

    /// <summary>A sync is finished; compact the large object heap once and
    /// collect, so the memory it used is given back.</summary>
    public static void Trim()
    {
        try
        {
            // CompactOnce applies to the next blocking full collection only, then the setting
            // reverts.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Forced, true, true);
        }
        catch { }
    }

    /// <summary>The year's book as gzip bytes, for sending to another computer.</summary>
    public static byte[]? ExportYear(string company, int fyStart)
    {
        lock (Gate)
        {
            var p = FyPath(company, fyStart);
            // The stored file is unsealed and re-gzipped so the receiver gets plain gzip,
            // independent of this machine's protection.
            return File.Exists(p) ? Gzip(Open(File.ReadAllBytes(p))) : null;
        }
    }

    /// <summary>Save a year file received from another computer. The year
    /// is replaced whole.</summary>
    public static bool ImportYear(string company, int fyStart, byte[] gz)
    {
        var plain = Gunzip(gz);
        var d = YearData.FromBytes(plain);
        // The file must name this same company (ordinal) and start on 1 April of the given year,
        // or it is refused and nothing is written.
        if (d == null || !string.Equals(d.Company, company, StringComparison.Ordinal)
            || d.FyFrom != $"{fyStart}-04-01") return false;
        lock (Gate)
        {
            WriteAtomic(FyPath(company, fyStart), Seal(plain));
            Cache.Remove(Key(company, fyStart));
        }
        return true;
    }

    public static bool HasIds(string company) => File.Exists(TagsPath(company));

    public static byte[]? ExportIds(string company)
    {
        lock (Gate)
        {
            var p = TagsPath(company);
            return File.Exists(p) ? Gzip(Open(File.ReadAllBytes(p))) : null;
        }
    }

    /// <summary>Load an ID set from another computer — only when this
    /// computer has none for the company yet (an existing set always wins).</summary>
    public static bool ImportIds(string company, byte[] gz)
    {
        var plain = Gunzip(gz);
        // The payload must be a JSON object with a "tags" object before it is accepted; the
        // existence check is repeated under the lock so an existing set is never overwritten.
        if (JsonNode.Parse(plain) is not JsonObject o || o["tags"] is not JsonObject) return false;
        lock (Gate)
        {
            if (File.Exists(TagsPath(company))) return false;
            WriteAtomic(TagsPath(company), Seal(plain));
        }
        return true;
    }

    private static byte[] Gzip(byte[] plain)
    {
        using var mem = new MemoryStream();
        using (var g = new GZipStream(mem, CompressionLevel.Optimal, true)) g.Write(plain, 0, plain.Length);
        return mem.ToArray();
    }
    private static byte[] Gunzip(byte[] gz)
    {
        using var g = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress);
        using var s = new MemoryStream();
        g.CopyTo(s);
        return s.ToArray();
    }
}

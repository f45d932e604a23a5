/*
 * Drives the connector fixture end to end: each test sends a request kind with a company name and
 * a JSON payload through RelayAsync, then checks the JSON answer. Every answer has the same shape,
 * an outer result object holding a status string and an inner result object, and the Result and
 * Status helpers unwrap it. Tests that need saved data call EnsureSyncedAsync first. They share
 * the fixture's store, because the delete test removes the 2025 year and the sync test damages,
 * then restores, the ID file.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using GarleRia.Export;

namespace GarleRia.Tests;

/// <summary>Export Reports requests relayed through Elvolia to the connector, end to end.</summary>
[Collection("connector")]
public sealed class ExportRelayTests(Connector c)
{
    /// <summary>
    /// Wraps a report config in the payload shape the report requests use, fixed to the year
    /// starting 2025. With no argument the config key is still present but holds JSON null.
    /// </summary>
    private static JsonObject Fy(JsonObject? config = null) => new() { ["fy_start"] = 2025, ["config"] = config };
    /// <summary>
    /// A property rather than a field, so each use builds a new object and the xlsx test can add a
    /// name to its copy without touching other tests. It selects the one bank ledger, grouped by
    /// month, with six columns in the order the preview cells come back.
    /// </summary>
    private static JsonObject Bank => new()
    {
        ["ledger_mode"] = "select", ["ledgers"] = new JsonArray("HDFC Bank"), ["group1"] = "month",
        ["columns"] = new JsonArray("date", "particulars", "vno", "debit", "credit", "balance"),
    };
    /// <summary>
    /// The null-forgiving operators let a missing key end in a NullReferenceException, so a
    /// malformed answer fails the test here instead of passing a null on.
    /// </summary>
    private static JsonNode Result(JsonObject request) => request["result"]!["result"]!;
    private static string Status(JsonObject request) => request["result"]!["status"]!.GetValue<string>();

    [Fact]
    public async Task Sync_saves_the_year_with_progress_and_backup_and_a_second_sync_reuses_it()
    {
        var first = await c.EnsureSyncedAsync();
        var summary = Result(first);
        Assert.Equal("done", Status(first));
        Assert.Equal(57, summary["counts"]!["vouchers"]!.GetValue<int>());
        Assert.Equal(15, summary["counts"]!["ledgers"]!.GetValue<int>());
        Assert.Equal(0, summary["unproven_months"]!.GetValue<int>());
        Assert.Equal("saved", summary["backup"]!.GetValue<string>());
        // Progress is read from the outer answer, beside the result and not inside it.
        Assert.NotEmpty(first["progress"]!.AsArray());
        Assert.NotNull(LocalStore.SavedAt(Connector.Company, 2025));

        // With a fixed today, a repeat sync reuses saved months: all 13 chunks (the first day plus
        // twelve stretches, as MonthChunks cuts the year) count as unchanged.
        var again = Result(await c.RelayAsync("sync", Connector.Company, new JsonObject { ["fy_start"] = 2025, ["today"] = "2026-12-18" }));
        Assert.Equal(13, again["months_unchanged"]!.GetValue<int>());
        // The full flag makes the same 13 chunks be read again instead of reused.
        var full = Result(await c.RelayAsync("sync", Connector.Company, new JsonObject { ["fy_start"] = 2025, ["full"] = true, ["today"] = "2026-12-18" }));
        Assert.Equal(13, full["months_read"]!.GetValue<int>());

        // An ID file that can't be read stops the sync and stays as it is.
        var ids = Directory.GetFiles(LocalStore.Root, "elvolia-ids.dat", SearchOption.AllDirectories).Single(f => f.Contains("Demo_Traders"));
        var good = File.ReadAllBytes(ids);
        // Keeping the first half of the bytes, for example 100 of 200, leaves the file present and
        // non-empty but unreadable.
        var cut = good[..(good.Length / 2)];
        File.WriteAllBytes(ids, cut);
        // The finally block writes the good bytes back even when an assertion throws, so later
        // tests find a readable ID file.
        try
        {
            var unreadable = await c.RelayAsync("sync", Connector.Company, new JsonObject { ["fy_start"] = 2025, ["full"] = true, ["today"] = "2026-12-18" });
            Assert.Equal("failed", Status(unreadable));
            // A byte-for-byte match shows the failed sync left the damaged file exactly as it was.
            Assert.Equal(cut, File.ReadAllBytes(ids));
        }
        finally { File.WriteAllBytes(ids, good); }
    }

    [Fact]
    public async Task Status_tells_whether_this_PC_holds_the_year()
    {
        await c.EnsureSyncedAsync();
        var held = Result(await c.RelayAsync("status", Connector.Company, Fy()));
        Assert.True(held["has_data"]!.GetValue<bool>());
        // The year starting 2025 begins on 1 April, which is where the month chunks also start.
        Assert.Equal("2025-04-01", held["fy_from"]!.GetValue<string>());
        // A year that was never synced answers has_data false rather than failing.
        var never = Result(await c.RelayAsync("status", Connector.Company, new JsonObject { ["fy_start"] = 2021 }));
        Assert.False(never["has_data"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Preview_gives_the_grid_for_condensed_detailed_and_coa_configs()
    {
        await c.EnsureSyncedAsync();
        var bank = Result(await c.RelayAsync("preview", Connector.Company, Fy(Bank)));
        Assert.Equal("01 Apr 2025 to 31 Mar 2026", bank["period"]!.GetValue<string>());
        var rows = bank["rows"]!.AsArray();
        // The first row starts with the month group label, followed by the cells in config column
        // order. The amounts use Indian grouping, so three lakh fifty-eight thousand shows as
        // 3,58,000.00, and the balance carries its Dr side.
        Assert.Equal(new[] { "Apr 2025", "15-04-2025", "Sharma Enterprises", "R-1", "8,000.00", "0.00", "3,58,000.00 Dr" },
            rows[0]!["cells"]!.AsArray().Select(x => x!.GetValue<string>()));
        Assert.Equal("grand", rows[^1]!["kind"]!.GetValue<string>());
        // Cell 4 is the debit column, so this is the year's debit total on the grand row.
        Assert.Equal("1,02,600.00", rows[^1]!["cells"]![4]!.GetValue<string>());

        var detailed = Result(await c.RelayAsync("preview", Connector.Company, Fy(new JsonObject
            { ["format"] = "detailed", ["ledger_mode"] = "select", ["ledgers"] = new JsonArray("Sales @ 18%") })));
        // The cell order of the detailed format isn't pinned here, so only membership of the two
        // totals is checked.
        var grand = detailed["rows"]!.AsArray()[^1]!["cells"]!.AsArray().Select(x => x!.GetValue<string>()).ToList();
        Assert.Contains("81,900.00", grand);
        Assert.Contains("96,642.00", grand);

        var coa = Result(await c.RelayAsync("preview", Connector.Company, Fy(new JsonObject { ["format"] = "coa" })));
        // Chart-of-accounts rows hold a ledger's group and master details, with an empty first
        // cell.
        Assert.Contains(coa["rows"]!.AsArray(), r => r!["cells"]!.AsArray().Select(x => x!.GetValue<string>())
            .SequenceEqual(new[] { "", "Sundry Debtors", "Sharma Enterprises", "Assets", "SHARMA", "27AABCS1234F1Z5", "AABCS1234F", "Maharashtra", "Regular" }));
    }

    [Fact]
    public async Task Data_gives_every_row_with_the_controls_passed()
    {
        await c.EnsureSyncedAsync();
        var data = Result(await c.RelayAsync("data", Connector.Company, Fy(new JsonObject
            { ["ledger_mode"] = "all", ["columns"] = new JsonArray("ledger", "opening", "debit", "credit", "closing") })));
        Assert.True(data["passed"]!.GetValue<bool>());
        Assert.Null(data["check"]);
        // 15 ledger rows, matching the synced ledger count, plus the grand total row.
        Assert.Equal(16, data["rows"]!.AsArray().Count);
        // The grand row has equal debit and credit totals, and opening and closing of zero.
        Assert.Equal(new[] { "Grand total", "0.00", "5,42,678.00", "5,42,678.00", "0.00" },
            data["rows"]!.AsArray()[^1]!["cells"]!.AsArray().Select(x => x!.GetValue<string>()));
    }

    [Fact]
    public async Task Prepare_gives_config_controls_and_counts_and_refuses_an_empty_selection()
    {
        await c.EnsureSyncedAsync();
        var prep = Result(await c.RelayAsync("prepare", Connector.Company, Fy(Bank)));
        Assert.True(prep["passed"]!.GetValue<bool>());
        // Prepare returns the config after normalising, so the month grouping comes back as sent.
        Assert.Equal("month", prep["config"]!["group1"]!.GetValue<string>());
        Assert.Equal(57, prep["counts"]!["vouchers"]!.GetValue<int>());
        Assert.True(prep["row_count"]!.GetValue<int>() > 0);

        // Select mode with no ledgers list is refused before any rows are built.
        var none = await c.RelayAsync("prepare", Connector.Company, Fy(new JsonObject { ["ledger_mode"] = "select" }));
        Assert.Equal("failed", Status(none));
        Assert.Equal("Choose at least one ledger or party.", none["result"]!["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task Xlsx_gives_the_report_as_an_Excel_file()
    {
        await c.EnsureSyncedAsync();
        var config = Bank;
        config["name"] = "Bank: Q1/25";
        var payload = Fy(config);
        payload["firm"] = "Demo Traders";
        var x = Result(await c.RelayAsync("xlsx", Connector.Company, payload));
        // From the name "Bank: Q1/25", the colon and slash are dropped, the spaces kept, and .xlsx
        // is added.
        Assert.Equal("Bank Q125.xlsx", x["filename"]!.GetValue<string>());
        // The file arrives as base64 text. Decoded, it is a zip archive, and the first worksheet
        // is read as raw XML.
        using var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(x["file_b64"]!.GetValue<string>())));
        var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd();
        Assert.Contains("<v>216600</v>", sheet);       // the running balance after the year's last bank entry
        // The firm from the payload is written into the sheet.
        Assert.Contains("Demo Traders", sheet);
    }

    [Fact]
    public async Task Delete_removes_a_year_and_a_later_request_restores_it_from_the_backup()
    {
        await c.EnsureSyncedAsync();
        var one = Result(await c.RelayAsync("delete", Connector.Company, new JsonObject { ["fy_start"] = 2025 }));
        Assert.Equal(1, one["deleted"]!.GetValue<int>());
        Assert.Null(LocalStore.SavedAt(Connector.Company, 2025));

        // A request for the deleted year brings it back from the backup instead of failing as
        // never synced.
        var restored = await c.RelayAsync("preview", Connector.Company, Fy(Bank));
        Assert.Equal("done", Status(restored));
        Assert.NotNull(LocalStore.SavedAt(Connector.Company, 2025));

        // An empty payload deletes every held year; the count is 1 because only 2025 was saved.
        var all = Result(await c.RelayAsync("delete", Connector.Company, new JsonObject()));
        Assert.Equal(1, all["deleted"]!.GetValue<int>());
        Assert.Null(LocalStore.SavedAt(Connector.Company, 2025));
    }

    [Fact]
    public async Task Requests_without_a_company_of_an_unknown_kind_or_for_a_year_never_synced_fail()
    {
        // An empty company name is refused with a prompt to choose one.
        var noCompany = await c.RelayAsync("preview", "", Fy());
        Assert.Contains("Select which Tally company", noCompany["result"]!["error"]!.GetValue<string>());
        var unknown = await c.RelayAsync("shred", Connector.Company, Fy());
        Assert.Equal("failed", Status(unknown));
        Assert.Contains("doesn't know that request", unknown["result"]!["error"]!.GetValue<string>());
        // A never-synced year fails with the machine-readable code no_local_data, not just an
        // error text.
        var never = await c.RelayAsync("preview", Connector.Company, new JsonObject { ["fy_start"] = 2021 });
        Assert.Equal("no_local_data", never["result"]!["code"]!.GetValue<string>());
    }
}

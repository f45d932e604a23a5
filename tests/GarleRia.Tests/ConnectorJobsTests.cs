using System.Text.Json.Nodes;
using GarleRia.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarleRia.Tests;

/// <summary>What Elvolia asks of the connector, and its status page, end to end.</summary>
[Collection("connector")]
public sealed class ConnectorJobsTests(Connector c)
{
    private const string Voucher = """
        <ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC><REPORTNAME>Vouchers</REPORTNAME>
        <STATICVARIABLES><SVCURRENTCOMPANY>Import Test Co</SVCURRENTCOMPANY></STATICVARIABLES></REQUESTDESC><REQUESTDATA><TALLYMESSAGE>
        <VOUCHER VCHTYPE="Journal" ACTION="Create"><DATE>20250615</DATE><VOUCHERTYPENAME>Journal</VOUCHERTYPENAME><VOUCHERNUMBER>J-900</VOUCHERNUMBER>
        <ALLLEDGERENTRIES.LIST><LEDGERNAME>{ledger}</LEDGERNAME><ISDEEMEDPOSITIVE>Yes</ISDEEMEDPOSITIVE><AMOUNT>-1200.00</AMOUNT></ALLLEDGERENTRIES.LIST>
        <ALLLEDGERENTRIES.LIST><LEDGERNAME>Cash</LEDGERNAME><ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE><AMOUNT>1200.00</AMOUNT></ALLLEDGERENTRIES.LIST>
        </VOUCHER></TALLYMESSAGE></REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
        """;

    [Fact]
    public async Task Status_api_shows_the_paired_connector_and_the_live_state()
    {
        await Until(() => c.Status.ConnectedToElvolia && c.Status.TallyDetected && c.Status.LastHeartbeatAt is not null, 10);
        var s = await c.GetAsync(c.UiBase + "/api/status");
        Assert.True(s["Paired"]!.GetValue<bool>());
        Assert.Equal(c.ElvoliaBase, s["ApiBaseUrl"]!.GetValue<string>());
        Assert.True(s["ConnectedToElvolia"]!.GetValue<bool>());
        Assert.True(s["TallyDetected"]!.GetValue<bool>());
        Assert.Equal(Connector.Company, s["CompanyName"]!.GetValue<string>());
        Assert.NotEqual("", s["LastSync"]!.GetValue<string>());
        Assert.Equal(Program.ConnectorVersion, s["Version"]!.GetValue<string>());
        Assert.Contains("<title>GarleRia</title>", await c.Http.GetStringAsync(c.UiBase + "/"));
    }

    [Fact]
    public async Task Pairing_from_the_page_shows_why_it_failed()
    {
        var creds = new ConnectorCredentials();
        var ui = new WebUi(creds, new ConnectorStatus(), "t", () => { });
        var at = $"http://127.0.0.1:{ui.Start()}/api/pair";
        try
        {
            var noUrl = await c.PostAsync(at, new JsonObject { ["url"] = "", ["code"] = "ABC" });
            Assert.StartsWith("Enter the Elvolia URL", noUrl["Error"]!.GetValue<string>());
            var noScheme = await c.PostAsync(at, new JsonObject { ["url"] = $"127.0.0.1:{c.Elvolia.Port}", ["code"] = "ABC" });
            Assert.StartsWith("Couldn't reach Elvolia at 127.0.0.1:", noScheme["Error"]!.GetValue<string>());
            var empty = await c.PostAsync(at, new JsonObject { ["url"] = c.ElvoliaBase, ["code"] = "" });
            Assert.Equal("Enter a pairing code.", empty["Error"]!.GetValue<string>());
            var wrong = await c.PostAsync(at, new JsonObject { ["url"] = c.ElvoliaBase, ["code"] = "NOTACODE" });
            Assert.False(wrong["Ok"]!.GetValue<bool>());
            Assert.Contains("invalid", wrong["Error"]!.GetValue<string>());
            Assert.False(creds.IsPaired);
        }
        finally { ui.Stop(); }
    }

    [Fact]
    public async Task Program_starts_as_the_user_starts_it_re_pairs_after_a_revoke_and_stops_with_0()
    {
        var elvolia = new ElvoliaStub { TallyHost = "127.0.0.1", TallyPort = c.Tally.Port };
        elvolia.Start(Connector.FreePort());
        var elvoliaBase = $"http://127.0.0.1:{elvolia.Port}";
        var home = Environment.GetEnvironmentVariable("ELVOLIA_CONNECTOR_HOME");
        var console = Console.Out;
        var output = new StringWriter();
        Environment.SetEnvironmentVariable("ELVOLIA_CONNECTOR_HOME", Directory.CreateTempSubdirectory().FullName);
        Environment.SetEnvironmentVariable("ELVOLIA_API_BASE_URL", elvoliaBase);
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            var main = Task.Run(() => Program.Main(new[] { "--pair", elvolia.IssueCode() }));
            JsonObject Saved() => JsonNode.Parse(File.ReadAllText(CredentialStore.GetCredentialsPath()))!.AsObject();
            await Until(() => Saved()["device_token"] is not null, 30);
            Assert.Equal(elvoliaBase, Saved()["api_base_url"]!.GetValue<string>());
            Assert.Contains("GarleRia is running at", File.ReadAllText(CredentialStore.GetLogPath()));
            var page = System.Text.RegularExpressions.Regex.Match(output.ToString(), @"running at (http://127\.0\.0\.1:\d+/)").Groups[1].Value;

            await Until(() => output.ToString().Contains("🟢 Connected to Elvolia"), 40);

            await c.Http.PostAsync(elvoliaBase + "/stub/revoke", new StringContent(""));
            await Until(() => Saved()["device_token"] is null, 30);
            var repairedAt = DateTime.UtcNow;
            var paired = await c.PostAsync(page + "api/pair", new JsonObject { ["url"] = elvoliaBase, ["code"] = elvolia.IssueCode() });
            Assert.True(paired["Ok"]!.GetValue<bool>(), paired.ToJsonString());
            await Until(() => c.GetAsync(elvoliaBase + "/stub/heartbeat").Result["last_heartbeat"]?["at"]?.GetValue<DateTime>() > repairedAt, 30);

            await c.PostAsync(page + "api/stop", new JsonObject());
            Assert.Equal(0, await main.WaitAsync(TimeSpan.FromSeconds(30)));
        }
        finally
        {
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("ELVOLIA_API_BASE_URL", null);
            Environment.SetEnvironmentVariable("ELVOLIA_CONNECTOR_HOME", home);
            Logger.Init(CredentialStore.GetLogPath());
            elvolia.Stop();
        }
    }

    /// <summary>Waits until the condition holds (a file being written reads as not yet), failing after the given seconds.</summary>
    private static async Task Until(Func<bool> condition, int seconds)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(200))
        {
            try { if (condition()) return; }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { }
        }
        Assert.Fail($"Still not so after {seconds} s.");
    }

    [Fact]
    public async Task Command_line_pairing_with_a_wrong_code_exits_1()
    {
        var home = Environment.GetEnvironmentVariable("ELVOLIA_CONNECTOR_HOME");
        Environment.SetEnvironmentVariable("ELVOLIA_CONNECTOR_HOME", Directory.CreateTempSubdirectory().FullName);
        try { Assert.Equal(1, await Program.Main(new[] { "--url", c.ElvoliaBase, "--pair", "NOTACODE" })); }
        finally
        {
            Environment.SetEnvironmentVariable("ELVOLIA_CONNECTOR_HOME", home);
            Logger.Init(CredentialStore.GetLogPath());
        }
    }

    [Fact]
    public async Task Windows_only_controls_answer_that_they_are_only_supported_on_Windows()
    {
        var auto = await c.PostAsync(c.UiBase + "/api/autostart", new JsonObject { ["enabled"] = true });
        Assert.False(auto["Ok"]!.GetValue<bool>());
        Assert.Contains("only supported on Windows", auto["Error"]!.GetValue<string>());
        Assert.False(auto["AutoStartEnabled"]!.GetValue<bool>());
        var link = await c.PostAsync(c.UiBase + "/api/shortcut", new JsonObject());
        Assert.Contains("only supported on Windows", link["Error"]!.GetValue<string>());
    }

    [Fact]
    public async Task Stop_from_the_page_calls_the_shutdown()
    {
        var stopped = false;
        var ui = new WebUi(new ConnectorCredentials(), new ConnectorStatus(), "t", () => stopped = true);
        var at = $"http://127.0.0.1:{ui.Start()}/api/stop";
        try { Assert.True((await c.PostAsync(at, new JsonObject()))["Ok"]!.GetValue<bool>()); }
        finally { ui.Stop(); }
        Assert.True(stopped);
    }

    [Fact]
    public async Task Fetch_coa_posts_the_master_snapshot_and_fails_without_a_company()
    {
        var job = await c.JobAsync("fetch_coa", Connector.Company);
        Assert.Equal("completed", job["status"]!.GetValue<string>());
        var r = job["result"]!;
        Assert.Equal(15, r["ledgers"]!.AsArray().Count);
        var bank = r["ledgers"]!.AsArray().Single(l => l!["name"]!.GetValue<string>() == "HDFC Bank")!;
        Assert.Equal(-350000, bank["opening_balance"]!.GetValue<double>());
        Assert.Null(r["groups"]!.AsArray().First(g => g!["name"]!.GetValue<string>() == "Capital Account")!["parent"]);
        Assert.Equal("27AABCS1234F1Z5", r["ledger_details"]!.AsArray().Single(l => l!["name"]!.GetValue<string>() == "Sharma Enterprises")!["gstin"]!.GetValue<string>());
        Assert.Equal("8471", r["ledger_statutory"]!.AsArray().Single(l => l!["name"]!.GetValue<string>() == "Sales @ 18%")!["hsn_code"]!.GetValue<string>());
        Assert.Equal("9", r["ledger_gst_rates"]!.AsArray().Single(l => l!["name"]!.GetValue<string>() == "Sales @ 18%")!["cgst_rate"]!.GetValue<string>());
        Assert.Equal(3, r["stock_items"]!.AsArray().Count);
        Assert.Equal(2, r["stock_units"]!.AsArray().Count);
        Assert.Equal(9, r["voucher_types"]!.AsArray().Count);
        Assert.Equal(3, r["tds_natures"]!.AsArray().Count);
        Assert.Empty(r["stock_sync_warnings"]!.AsArray());

        var none = await c.JobAsync("fetch_coa", null);
        Assert.Equal("failed", none["status"]!.GetValue<string>());
        Assert.Contains("didn't specify which Tally company", none["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task Fetch_ledger_data_posts_the_range_entries_and_balances_and_refuses_a_bad_range()
    {
        var job = await c.JobAsync("fetch_ledger_data", Connector.Company, """{"date_from":"2025-04-01","date_to":"2025-06-30"}""");
        Assert.Equal("completed", job["status"]!.GetValue<string>());
        var entries = job["result"]!["voucher_entries"]!.AsArray();
        Assert.All(entries, e => Assert.InRange(e!["date"]!.GetValue<string>(), "2025-04-01", "2025-06-30"));
        var sale = entries.Where(e => e!["voucher_number"]!.GetValue<string>() == "S-1").ToList();
        Assert.Equal(3, sale.Count);
        Assert.True(sale.Single(e => e!["ledger_name"]!.GetValue<string>() == "Sharma Enterprises")!["is_debit"]!.GetValue<bool>());
        var bank = job["result"]!["ledger_balances"]!.AsArray().Single(b => b!["name"]!.GetValue<string>() == "HDFC Bank")!;
        Assert.Equal(-310300, bank["closing_balance"]!.GetValue<double>());

        var bad = await c.JobAsync("fetch_ledger_data", Connector.Company, """{"date_from":"2025-4-1","date_to":"2025-06-30"}""");
        Assert.Equal("failed", bad["status"]!.GetValue<string>());
        Assert.Contains("expected YYYY-MM-DD", bad["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task Send_xml_imports_and_posts_counts_and_line_errors()
    {
        var ok = await c.JobAsync("send_xml", Connector.ImportCompany, Voucher.Replace("{ledger}", "Rent"));
        Assert.Equal("completed", ok["status"]!.GetValue<string>());
        Assert.Equal(1, ok["result"]!["created"]!.GetValue<int>());
        Assert.Equal(0, ok["result"]!["errors"]!.GetValue<int>());

        var auto = await c.JobAsync("send_autopost_xml", Connector.ImportCompany, Voucher.Replace("{ledger}", "Rent").Replace("J-900", "J-901"));
        Assert.Equal(1, auto["result"]!["created"]!.GetValue<int>());

        var unknown = await c.JobAsync("send_xml", Connector.ImportCompany, Voucher.Replace("{ledger}", "Travel"));
        Assert.Equal("completed", unknown["status"]!.GetValue<string>());
        Assert.Equal(1, unknown["result"]!["errors"]!.GetValue<int>());
        Assert.Contains("Travel", unknown["result"]!["error_detail"]!.GetValue<string>());

        var malformed = await c.JobAsync("send_xml", Connector.ImportCompany, "<ENVELOPE><BODY>");
        Assert.Equal("failed", malformed["status"]!.GetValue<string>());
        Assert.Contains("wasn't valid", malformed["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task Unknown_job_type_fails_and_the_counters_follow()
    {
        var failedBefore = c.Status.JobsFailed;
        var job = await c.JobAsync("print_cheques", Connector.Company);
        Assert.Equal("failed", job["status"]!.GetValue<string>());
        Assert.Contains("this connector may need updating", job["error"]!.GetValue<string>());
        await Until(() => c.Status.JobsFailed > failedBefore, 5);
        var s = await c.GetAsync(c.UiBase + "/api/status");
        Assert.Equal(failedBefore + 1, s["JobsFailed"]!.GetValue<int>());
    }

    [Fact]
    public async Task Heartbeat_takes_the_Tally_address_Elvolia_sends_and_saves_it()
    {
        var elvolia = new ElvoliaStub { TallyHost = "127.0.0.1", TallyPort = c.Tally.Port };
        elvolia.Start(Connector.FreePort());
        try
        {
            var creds = new ConnectorCredentials { ApiBaseUrl = $"http://127.0.0.1:{elvolia.Port}" };
            var (ok, _, _) = await Pairing.TryPairAsync(creds, null, elvolia.IssueCode().ToLowerInvariant());
            Assert.True(ok);
            Assert.Equal(c.Tally.Port, creds.TallyPort);

            var other = Connector.FreePort();
            elvolia.TallyPort = other;
            var status = new ConnectorStatus();
            using var cts = new CancellationTokenSource();
            var run = new JobManager(new ElvoliaConnection(creds), new TallyConnection(), creds, status).RunAsync(cts.Token);
            var saved = $"\"tally_port\": {other}";
            await Until(() => File.ReadAllText(CredentialStore.GetCredentialsPath()).Contains(saved), 10);
            Assert.Equal(other, creds.TallyPort);
            Assert.Contains(saved, File.ReadAllText(CredentialStore.GetCredentialsPath()));
            cts.Cancel();
            try { await run; } catch (OperationCanceledException) { }
        }
        finally { elvolia.Stop(); }
    }

    [Fact]
    public void A_saved_token_that_cannot_be_decrypted_is_dropped_and_pairing_is_asked_again()
    {
        var home = Environment.GetEnvironmentVariable("ELVOLIA_CONNECTOR_HOME");
        Environment.SetEnvironmentVariable("ELVOLIA_CONNECTOR_HOME", Directory.CreateTempSubdirectory().FullName);
        try
        {
            CredentialStore.Save(new ConnectorCredentials { ApiBaseUrl = "http://e", DeviceToken = "plain-token" });
            Assert.Contains("\"device_token_protected\": false", File.ReadAllText(CredentialStore.GetCredentialsPath()));
            Assert.Equal("plain-token", CredentialStore.Load("http://d").DeviceToken);

            File.WriteAllText(CredentialStore.GetCredentialsPath(), """{"api_base_url":"http://e","device_token":"AQID","device_token_protected":true}""");
            var loaded = CredentialStore.Load("http://d");
            Assert.False(loaded.IsPaired);
            Assert.Equal("http://e", loaded.ApiBaseUrl);
        }
        finally { Environment.SetEnvironmentVariable("ELVOLIA_CONNECTOR_HOME", home); }
    }
}

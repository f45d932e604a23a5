/*
 * Tests the rules beneath the relay on inputs written inline as XML or JSON, so no connector or
 * saved store is involved. The tests cover parsing of day book, import and flat-row answers,
 * cutting a year into month chunks, formatting amounts, normalising configs, and running and
 * explaining controls. The last two tests build a Book from JSON first, because normalising a
 * config clamps dates to that book's year and running controls compares the book's closings with
 * its entries.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleRia.Export;

namespace GarleRia.Tests;

/// <summary>The rules the jobs rest on: Tally's answers read, the year cut in months, amounts shown, configs cleaned, checks explained.</summary>
public sealed class RulesTests
{
    [Fact]
    public void Day_book_reads_sides_from_signs_skips_optional_vouchers_and_adds_allocations_only_when_they_balance()
    {
        // In voucher 1, Party −118 plus GST 18 plus the Sales allocation 100 sums to 0, so the
        // allocation is kept. Voucher 2 already balances at −100 + 100, and adding Stock 100 would
        // leave it off by 100, so that allocation is dropped. Voucher 3 is optional.
        const string xml = """
            <ENVELOPE><VOUCHER VCHTYPE="Sales"><DATE>20250401</DATE><MASTERID>1</MASTERID><VOUCHERNUMBER>S-1</VOUCHERNUMBER>
              <ALLLEDGERENTRIES.LIST><LEDGERNAME>Party</LEDGERNAME><AMOUNT>-118.00</AMOUNT></ALLLEDGERENTRIES.LIST>
              <ALLLEDGERENTRIES.LIST><LEDGERNAME>GST</LEDGERNAME><AMOUNT>18.00</AMOUNT></ALLLEDGERENTRIES.LIST>
              <ALLINVENTORYENTRIES.LIST><ACCOUNTINGALLOCATIONS.LIST><LEDGERNAME>Sales</LEDGERNAME><AMOUNT>100.00</AMOUNT></ACCOUNTINGALLOCATIONS.LIST></ALLINVENTORYENTRIES.LIST></VOUCHER>
            <VOUCHER VCHTYPE="Journal"><DATE>20250402</DATE><MASTERID>2</MASTERID>
              <ALLLEDGERENTRIES.LIST><LEDGERNAME>Rent</LEDGERNAME><AMOUNT>-100.00</AMOUNT></ALLLEDGERENTRIES.LIST>
              <ALLLEDGERENTRIES.LIST><LEDGERNAME>Cash</LEDGERNAME><AMOUNT>100.00</AMOUNT></ALLLEDGERENTRIES.LIST>
              <ALLINVENTORYENTRIES.LIST><ACCOUNTINGALLOCATIONS.LIST><LEDGERNAME>Stock</LEDGERNAME><AMOUNT>100.00</AMOUNT></ACCOUNTINGALLOCATIONS.LIST></ALLINVENTORYENTRIES.LIST></VOUCHER>
            <VOUCHER VCHTYPE="Journal"><DATE>20250403</DATE><MASTERID>3</MASTERID><ISOPTIONAL>Yes</ISOPTIONAL>
              <ALLLEDGERENTRIES.LIST><LEDGERNAME>Rent</LEDGERNAME><AMOUNT>-5.00</AMOUNT></ALLLEDGERENTRIES.LIST></VOUCHER></ENVELOPE>
            """;
        var p = XMLProcessor.ParseDayBookResponse(xml);
        // The optional voucher still counts as seen, with the skip counted separately.
        Assert.Equal(3, p.VouchersSeen);
        Assert.Equal(1, p.VouchersSkipped);
        // A negative amount becomes a debit and a positive one a credit, with the sign removed,
        // for example −118 gives Party:Dr:118.
        Assert.Equal(new[] { "Party:Dr:118", "GST:Cr:18", "Sales:Cr:100", "Rent:Dr:100", "Cash:Cr:100" },
            p.Rows.Select(r => $"{r.LedgerName}:{(r.IsDebit ? "Dr" : "Cr")}:{r.Amount}"));
    }

    [Fact]
    public void Import_answer_reports_line_errors_first_and_an_all_zero_answer_as_suspect()
    {
        var withErrors = XMLProcessor.ParseImportResponse("<RESPONSE><CREATED>0</CREATED><ERRORS>1</ERRORS><LINEERROR>Ledger 'X' does not exist!</LINEERROR></RESPONSE>");
        Assert.Equal(1, withErrors.Errors);
        // The line error text becomes the detail.
        Assert.Equal("Ledger 'X' does not exist!", withErrors.ErrorDetail);
        var allZero = XMLProcessor.ParseImportResponse("<RESPONSE><CREATED>0</CREATED><ALTERED>0</ALTERED><IGNORED>2</IGNORED></RESPONSE>");
        // An answer with nothing created or altered is flagged even though no errors were
        // reported.
        Assert.StartsWith("Tally accepted the file but reported 0 created/altered", allZero.ErrorDetail);
        Assert.Null(XMLProcessor.ParseImportResponse("<RESPONSE><CREATED>2</CREATED></RESPONSE>").ErrorDetail);
    }

    [Fact]
    public void Flat_rows_split_on_the_first_tag_and_keep_missing_columns_null()
    {
        // Each LR01 starts a new row of 3 cells. The FLDBLANK inside LR02 reads as null, &amp; is
        // decoded, and the second row's absent LR02 and LR03 stay null.
        var rows = XMLProcessor.ParseFlatRows("<ENVELOPE><LR01>Sales &amp; Co</LR01><LR02><FLDBLANK></FLDBLANK></LR02><LR03>9</LR03>\n<LR01>Cash</LR01></ENVELOPE>", "LR", 3);
        Assert.Equal(new string?[] { "Sales & Co", null, "9" }, rows[0]);
        Assert.Equal(new string?[] { "Cash", null, null }, rows[1]);
    }

    [Fact]
    public void A_year_is_cut_into_the_first_day_then_stretches_ending_on_the_next_first()
    {
        // The first chunk is 1 April alone. Each later chunk runs from the 2nd to the next 1st, so
        // index 9 covers 2 Dec to 1 Jan. The last chunk stops at the year end, 31 March, giving 13
        // chunks in all.
        var chunks = ExportSyncer.MonthChunks(new DateOnly(2025, 4, 1), new DateOnly(2026, 3, 31));
        Assert.Equal(13, chunks.Count);
        Assert.Equal((new DateOnly(2025, 4, 1), new DateOnly(2025, 4, 1)), chunks[0]);
        Assert.Equal((new DateOnly(2025, 12, 2), new DateOnly(2026, 1, 1)), chunks[9]);
        Assert.Equal((new DateOnly(2026, 3, 2), new DateOnly(2026, 3, 31)), chunks[^1]);
    }

    [Fact]
    public void Amounts_show_sides_units_and_half_up_rounding()
    {
        // A positive amount is a debit and a negative one a credit. −0.001 rounds to zero and then
        // shows no side.
        Assert.Equal("12,34,567.50 Dr", ReportRender.FmtBalance(1234567.5));
        Assert.Equal("500.00 Cr", ReportRender.FmtBalance(-500.0));
        Assert.Equal("0.00", ReportRender.FmtBalance(-0.001));
        // 400 in thousands is 0.4, which shows as 0 with no decimals.
        Assert.Equal("0", ReportRender.FmtBalance(400.0, "u:thousands:0:indian"));
        // 123456.5 / 1000 = 123.4565, which rounds half up to 123.46 with two decimals.
        Assert.Equal("123.46", ReportRender.FmtAmount(123456.5, "u:thousands:2:international"));
        // International grouping, with the minus shown as the U+2212 sign rather than a hyphen.
        Assert.Equal("−1,234,567", ReportRender.FmtAmount(-1234567.0, "u:rupees:0:international"));
        // 250000 is 2.5 lakh, shown with an explicit plus and the L suffix.
        Assert.Equal("+2.50 L", ReportRender.FmtSigned(250000.0, "lakh"));
    }

    [Fact]
    public void Config_is_clamped_to_the_synced_year_and_units_are_encoded()
    {
        var book = new Book(JsonDocument.Parse("""{"company":"X","fy_from":"2025-04-01","sync_to":"2025-12-31"}""").RootElement);
        var cfg = ReportConfig.Normalise(JsonNode.Parse("""
            {"date_from":"2024-01-01","date_to":"2026-03-31","amount_unit":"lakhs","decimals":"0","number_style":"plain","columns":["nope"],"name":"  "}
            """)!.AsObject(), book);
        // 2024-01-01 is raised to the year start and 2026-03-31 is lowered to the sync end,
        // 2025-12-31.
        Assert.Equal(("2025-04-01", "2025-12-31"), (cfg.DateFrom, cfg.DateTo));
        Assert.Equal("u:lakhs:0:plain", cfg.AmountFormat);
        Assert.Equal("Report", cfg.Name);
        // The only requested column is unknown, so the 8 default columns are used.
        Assert.Equal(8, cfg.Columns.Count);
        var inverted = ReportConfig.Normalise(JsonNode.Parse("""{"date_from":"2025-10-01","date_to":"2025-05-01"}""")!.AsObject(), book);
        // A start after the end is not swapped; the range falls back to the whole synced span.
        Assert.Equal(("2025-04-01", "2025-12-31"), (inverted.DateFrom, inverted.DateTo));
    }

    [Fact]
    public void Controls_fail_when_Tally_closes_a_ledger_other_than_its_entries_and_the_diagnosis_names_it()
    {
        // The entries move Cash and Sales by 500 each from an opening of 0. close_tally holds 1000
        // for each, so the closings disagree with the entries by 500.
        var book = new Book(JsonDocument.Parse("""
            {"company":"X","fy_from":"2025-04-01","sync_to":"2026-03-31",
             "ledgers":{"Cash":{"parent":"Cash-in-Hand"},"Sales":{"parent":"Sales Accounts"}},
             "open_tally":{"Cash":0,"Sales":0},"close_tally":{"Cash":-1000,"Sales":1000},
             "entries":[["1","2025-05-01","Sales","S-1","","","Cash",1,500],["1","2025-05-01","Sales","S-1","","","Sales",0,500]]}
            """).RootElement);
        var cfg = ReportConfig.Normalise(JsonNode.Parse("""{"ledger_mode":"all","columns":["ledger","opening","debit","credit","closing"]}""")!.AsObject(), book);
        var (passed, controls) = ReportEngine.RunControls(book, cfg);
        Assert.False(passed);
        // The diagnosis names the kind of mismatch and the gap, formatted in rupees.
        var why = ReportRender.Diagnose(book, controls)!;
        Assert.Equal("changed", why["kind"]!.GetValue<string>());
        Assert.Contains("by ₹500.00", why["text"]!.GetValue<string>());
    }
}

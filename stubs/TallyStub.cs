// Stand-in for TallyPrime's HTTP/XML server, which can't be had here. It is not Tally: it answers
// the requests the connector sends (company list, the Elvolia* flat reports, the voucher
// collections, Day Book and imports) from a company data file (stubs/demo-company.json by default),
// computing every answer from that data and from the request's HEADER ID, SVCURRENTCOMPANY,
// SVFROMDATE and SVTODATE.
using System.Globalization;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace GarleRia.Stubs;

/// <summary>The company data the Tally stand-in answers from.</summary>
public sealed class TallyData
{
    public List<Company> Companies { get; set; } = new();

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>Reads a data file.</summary>
    public static TallyData Load(string path) =>
        JsonSerializer.Deserialize<TallyData>(File.ReadAllText(path), Options) ?? new TallyData();

    public sealed class Company
    {
        public string Name { get; set; } = "";
        public List<Named> Groups { get; set; } = new();
        public List<Ledger> Ledgers { get; set; } = new();
        public List<Named> StockGroups { get; set; } = new();
        public List<StockItem> StockItems { get; set; } = new();
        public List<Unit> Units { get; set; } = new();
        public List<Named> VoucherTypes { get; set; } = new();
        public List<string> TdsNatures { get; set; } = new();
        public List<Voucher> Vouchers { get; set; } = new();
    }

    public sealed class Named
    {
        public string Name { get; set; } = "";
        public string Parent { get; set; } = "";
    }

    public sealed class Ledger
    {
        public string Name { get; set; } = "";
        public string Parent { get; set; } = "";
        public double Opening { get; set; }
        /// <summary>"Dr" or "Cr".</summary>
        public string OpeningSide { get; set; } = "Dr";
        public string Alias { get; set; } = "";
        public string MailingName { get; set; } = "";
        public List<string> Address { get; set; } = new();
        public string State { get; set; } = "";
        public string Country { get; set; } = "";
        public string Pincode { get; set; } = "";
        public string Pan { get; set; } = "";
        public string Gstin { get; set; } = "";
        public string RegistrationType { get; set; } = "";
        public string GstTypeOfSupply { get; set; } = "";
        public string GstDutyHead { get; set; } = "";
        /// <summary>The LS fields by their snake_case names (is_tds_applicable, hsn_code, …).</summary>
        public Dictionary<string, string> Statutory { get; set; } = new();
        public string IgstRate { get; set; } = "";
        public string CgstRate { get; set; } = "";

        /// <summary>The opening as Tally's signed form: debit negative, credit positive.</summary>
        public double SignedOpening => OpeningSide.Equals("Dr", StringComparison.OrdinalIgnoreCase) ? -Opening : Opening;
    }

    public sealed class StockItem
    {
        public string Name { get; set; } = "";
        public string Parent { get; set; } = "";
        public string BaseUnit { get; set; } = "";
    }

    public sealed class Unit
    {
        public string Symbol { get; set; } = "";
        public string FormalName { get; set; } = "";
    }

    public sealed class Voucher
    {
        public int MasterId { get; set; }
        public int AlterId { get; set; }
        public string Date { get; set; } = "";
        public string Type { get; set; } = "";
        public string Number { get; set; } = "";
        public string Party { get; set; } = "";
        public string Narration { get; set; } = "";
        public bool Optional { get; set; }
        public bool Cancelled { get; set; }
        public List<Entry> Entries { get; set; } = new();
        public List<Inventory> Inventory { get; set; } = new();

        public DateOnly Day => DateOnly.ParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        /// <summary>Every posted line: the ledger entries and the inventory entries' allocations.</summary>
        public IEnumerable<Entry> AllLines => Entries.Concat(Inventory.SelectMany(i => i.Allocations));
        public bool Counts => !Optional && !Cancelled;
    }

    public sealed class Entry
    {
        public string Ledger { get; set; } = "";
        public double Amount { get; set; }
        /// <summary>"Dr" or "Cr".</summary>
        public string Side { get; set; } = "Dr";
        public bool IsDebit => Side.Equals("Dr", StringComparison.OrdinalIgnoreCase);
        /// <summary>Tally's signed amount: debit negative, credit positive.</summary>
        public double Signed => IsDebit ? -Amount : Amount;
    }

    public sealed class Inventory
    {
        public string Item { get; set; } = "";
        public double Quantity { get; set; }
        public double Rate { get; set; }
        public double Amount { get; set; }
        public List<Entry> Allocations { get; set; } = new();
    }
}

/// <summary>The Tally stand-in's server.</summary>
public sealed class TallyStub : StubHttp
{
    private readonly TallyData _data;
    private readonly object _lock = new();

    public TallyStub(TallyData data) => _data = data;

    /// <summary>How long each answer takes, as Tally takes a moment to work out a report.</summary>
    public int DelayMs { get; set; }

    protected override async Task HandleAsync(HttpListenerContext ctx)
    {
        var body = Encoding.UTF8.GetString(await ReadBytesAsync(ctx));
        if (DelayMs > 0) await Task.Delay(DelayMs);
        string answer;
        lock (_lock) answer = Answer(body);
        // The connector reads Tally's answers as Latin-1.
        await WriteAsync(ctx, 200, "text/xml; charset=iso-8859-1", Encoding.Latin1.GetBytes(answer));
    }

    /// <summary>The answer to one request envelope.</summary>
    public string Answer(string requestXml)
    {
        XDocument doc;
        // Imports may carry Tally's U+0004 sentinel, which strict XML refuses.
        using (var reader = XmlReader.Create(new StringReader(requestXml), new XmlReaderSettings { CheckCharacters = false }))
        {
            try { doc = XDocument.Load(reader); }
            catch (XmlException ex) { return LineError("Could not read the request: " + ex.Message); }
        }
        string V(string tag) => doc.Descendants(tag).FirstOrDefault()?.Value.Trim() ?? "";
        var id = V("ID");
        var companyName = V("SVCURRENTCOMPANY");
        if (V("TALLYREQUEST").StartsWith("Import", StringComparison.OrdinalIgnoreCase))
            return Import(doc, companyName);
        if (id == "ElvoliaCompanyList")
            return "<ENVELOPE><BODY><DATA><COLLECTION>"
                + string.Concat(_data.Companies.Select((c, i) =>
                    $"<COMPANY NAME=\"{X(c.Name)}\"><NAME>{X(c.Name)}</NAME><ISACTIVECOMPANY>{(i == 0 ? "Yes" : "No")}</ISACTIVECOMPANY></COMPANY>"))
                + "</COLLECTION></DATA></BODY></ENVELOPE>";

        var company = _data.Companies.FirstOrDefault(c => c.Name.Equals(companyName, StringComparison.OrdinalIgnoreCase));
        if (company is null) return LineError($"Could not find Company '{companyName}'");
        DateOnly? from = Date(V("SVFROMDATE")), to = Date(V("SVTODATE"));
        bool InRange(TallyData.Voucher v) => (from is null || v.Day >= from) && (to is null || v.Day <= to);

        switch (id)
        {
            case "ElvoliaCoaReport":
                return Flat("F", company.Ledgers.Select(l => new[] { l.Name, Parent(l.Parent), Amt(l.SignedOpening) }));
            case "ElvoliaGroupsReport":
                return Flat("G", company.Groups.Select(g => new[] { g.Name, Parent(g.Parent) }));
            case "ElvoliaStockGroupsReport":
                return Flat("SG", company.StockGroups.Select(g => new[] { g.Name, Parent(g.Parent) }));
            case "ElvoliaStockItemsReport":
                return Flat("SI", company.StockItems.Select(s => new[] { s.Name, Parent(s.Parent), s.BaseUnit }));
            case "ElvoliaStockUnitsReport":
                return Flat("SU", company.Units.Select(u => new[] { u.Symbol, u.FormalName }));
            case "ElvoliaVoucherTypesReport":
                return Flat("VT", company.VoucherTypes.Select(t => new[] { t.Name, t.Parent }));
            case "ElvoliaTdsNaturesReport":
                return Flat("NP", company.TdsNatures.Select(n => new[] { n }));
            case "ElvoliaLedgerDetailsReport":
                return Flat("LD", company.Ledgers.Select(l => new[]
                {
                    l.Name, l.Alias, l.MailingName, string.Join(", ", l.Address), l.State, l.Country, l.Pincode,
                    l.Pan, l.Gstin, l.RegistrationType, l.GstTypeOfSupply, l.GstDutyHead,
                }));
            case "ElvoliaLedgerStatutoryReport":
                return Flat("LS", company.Ledgers.Select(l => new[] { l.Name }
                    .Concat(StatutoryFields.Select(f => l.Statutory.GetValueOrDefault(f, ""))).ToArray()));
            case "ElvoliaLedgerGstRateReport":
                return Flat("LR", company.Ledgers.Select(l => new[] { l.Name, l.IgstRate, l.CgstRate }));
            case "ElvoliaVoucherReport":
                // The request repeats over AllLedgerEntries, so inventory allocations are not answered.
                return Flat("E", company.Vouchers.Where(v => v.Counts && InRange(v)).OrderBy(v => v.Day)
                    .SelectMany(v => v.Entries.Select(e => new[]
                    {
                        v.MasterId.ToString(CultureInfo.InvariantCulture), v.Day.ToString("d-MMM-yyyy", CultureInfo.InvariantCulture),
                        v.Type, v.Number, v.Party, v.Narration, e.Ledger, e.IsDebit ? "Yes" : "No", Amt(e.Signed),
                    })));
            case "ElvoliaLedgerBalanceReport":
                // The closing balance as on SVTODATE: the opening, plus every entry up to that day.
                return Flat("B", company.Ledgers.Select(l => new[]
                {
                    l.Name, Parent(l.Parent),
                    Amt(l.SignedOpening + company.Vouchers.Where(v => v.Counts && (to is null || v.Day <= to))
                        .SelectMany(v => v.AllLines).Where(e => e.Ledger.Equals(l.Name, StringComparison.OrdinalIgnoreCase)).Sum(e => e.Signed)),
                }));
            case "ElvoliaVoucherIds":
                return Collection(company.Vouchers.Where(InRange).Select(v =>
                    $"<VOUCHER REMOTEID=\"{RemoteId(v)}\" VCHTYPE=\"{X(v.Type)}\"><DATE>{v.Day:yyyyMMdd}</DATE>"
                    + $"<MASTERID>{v.MasterId}</MASTERID><ALTERID>{v.AlterId}</ALTERID>"
                    + $"<ISOPTIONAL>{YesNo(v.Optional)}</ISOPTIONAL><ISCANCELLED>{YesNo(v.Cancelled)}</ISCANCELLED></VOUCHER>"));
            case "ElvoliaVoucherRange":
            case "Day Book":
                return Collection(company.Vouchers.Where(InRange).OrderBy(v => v.Day).Select(FullVoucher));
            default:
                return LineError($"Report '{id}' does not exist!");
        }
    }

    private static readonly string[] StatutoryFields =
    {
        "is_tds_applicable", "tds_deductee_type", "is_bill_wise_on", "affects_stock", "is_gst_applicable", "tax_type",
        "tds_rate_name", "rate_of_tax_calculation", "tds_category_name", "gst_taxability", "gst_rate_source",
        "hsn_source", "hsn_code", "hsn_description",
    };

    private static string FullVoucher(TallyData.Voucher v)
    {
        static string Line(TallyData.Entry e) =>
            $"<LEDGERNAME>{X(e.Ledger)}</LEDGERNAME><ISDEEMEDPOSITIVE>{YesNo(e.IsDebit)}</ISDEEMEDPOSITIVE><AMOUNT>{Amt(e.Signed)}</AMOUNT>";
        var sb = new StringBuilder();
        sb.Append($"<VOUCHER REMOTEID=\"{RemoteId(v)}\" VCHTYPE=\"{X(v.Type)}\" ACTION=\"Create\">")
          .Append($"<DATE>{v.Day:yyyyMMdd}</DATE><GUID>{RemoteId(v)}</GUID><MASTERID>{v.MasterId}</MASTERID><ALTERID>{v.AlterId}</ALTERID>")
          .Append($"<VOUCHERTYPENAME>{X(v.Type)}</VOUCHERTYPENAME><VOUCHERNUMBER>{X(v.Number)}</VOUCHERNUMBER>")
          .Append($"<PARTYLEDGERNAME>{X(v.Party)}</PARTYLEDGERNAME><NARRATION>{X(v.Narration)}</NARRATION>")
          .Append($"<ISOPTIONAL>{YesNo(v.Optional)}</ISOPTIONAL><ISCANCELLED>{YesNo(v.Cancelled)}</ISCANCELLED>");
        foreach (var e in v.Entries) sb.Append("<ALLLEDGERENTRIES.LIST>").Append(Line(e)).Append("</ALLLEDGERENTRIES.LIST>");
        foreach (var i in v.Inventory)
        {
            sb.Append($"<ALLINVENTORYENTRIES.LIST><STOCKITEMNAME>{X(i.Item)}</STOCKITEMNAME>")
              .Append($"<ACTUALQTY>{i.Quantity.ToString(CultureInfo.InvariantCulture)}</ACTUALQTY><RATE>{Amt(i.Rate)}</RATE><AMOUNT>{Amt(i.Amount)}</AMOUNT>");
            foreach (var a in i.Allocations) sb.Append("<ACCOUNTINGALLOCATIONS.LIST>").Append(Line(a)).Append("</ACCOUNTINGALLOCATIONS.LIST>");
            sb.Append("</ALLINVENTORYENTRIES.LIST>");
        }
        return sb.Append("</VOUCHER>").ToString();
    }

    /// <summary>
    /// An import: every object under TALLYMESSAGE is created, altered, deleted or cancelled as its
    /// ACTION says, and counted; a voucher naming a ledger the company lacks is refused with a line error.
    /// </summary>
    private string Import(XDocument doc, string companyName)
    {
        var company = companyName.Length == 0 ? _data.Companies.FirstOrDefault()
            : _data.Companies.FirstOrDefault(c => c.Name.Equals(companyName, StringComparison.OrdinalIgnoreCase));
        if (company is null) return LineError($"Could not find Company '{companyName}'");
        int created = 0, altered = 0, deleted = 0, ignored = 0, errors = 0, cancelled = 0;
        var lineErrors = new List<string>();
        bool HasLedger(string name) => company.Ledgers.Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        foreach (var obj in doc.Descendants("TALLYMESSAGE").Elements())
        {
            var action = ((string?)obj.Attribute("ACTION") ?? "Create").Trim();
            string Child(string tag) => obj.Element(tag)?.Value.Trim() ?? "";
            var name = ((string?)obj.Attribute("NAME") ?? Child("NAME")).Trim();
            if (obj.Name.LocalName == "LEDGER")
            {
                var existing = company.Ledgers.FirstOrDefault(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (name.Length == 0) { errors++; lineErrors.Add("Ledger has no name!"); }
                else if (action.Equals("Delete", StringComparison.OrdinalIgnoreCase))
                {
                    if (existing is null) { errors++; lineErrors.Add($"Ledger '{name}' does not exist!"); }
                    else { company.Ledgers.Remove(existing); deleted++; }
                }
                else if (existing is not null && action.Equals("Create", StringComparison.OrdinalIgnoreCase)) ignored++;
                else
                {
                    var opening = Number(Child("OPENINGBALANCE"));
                    var ledger = existing ?? new TallyData.Ledger { Name = name };
                    if (Child("PARENT").Length > 0) ledger.Parent = Child("PARENT");
                    ledger.Opening = Math.Abs(opening);
                    ledger.OpeningSide = opening < 0 ? "Dr" : "Cr";
                    if (existing is null) { company.Ledgers.Add(ledger); created++; } else altered++;
                }
                continue;
            }
            // Any object other than LEDGER or VOUCHER, such as a GROUP or STOCKITEM master, is
            // only counted as ignored in this stub and nothing is stored, whereas TallyPrime
            // creates or alters those masters on import.
            if (obj.Name.LocalName != "VOUCHER") { ignored++; continue; }

            var type = Child("VOUCHERTYPENAME").Length > 0 ? Child("VOUCHERTYPENAME") : ((string?)obj.Attribute("VCHTYPE") ?? "").Trim();
            var number = Child("VOUCHERNUMBER");
            var match = company.Vouchers.FirstOrDefault(v => number.Length > 0 && v.Number == number && v.Type.Equals(type, StringComparison.OrdinalIgnoreCase));
            if (action.Equals("Delete", StringComparison.OrdinalIgnoreCase) || action.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
            {
                if (match is null) { errors++; lineErrors.Add($"Voucher '{type} {number}' does not exist!"); }
                else if (action.Equals("Delete", StringComparison.OrdinalIgnoreCase)) { company.Vouchers.Remove(match); deleted++; }
                else { match.Cancelled = true; match.AlterId = NextAlterId(company); cancelled++; }
                continue;
            }
            var entries = obj.Elements("ALLLEDGERENTRIES.LIST").Concat(obj.Elements("LEDGERENTRIES.LIST"))
                .Select(e => new TallyData.Entry
                {
                    Ledger = e.Element("LEDGERNAME")?.Value.Trim() ?? "",
                    Amount = Math.Abs(Number(e.Element("AMOUNT")?.Value ?? "")),
                    Side = Number(e.Element("AMOUNT")?.Value ?? "") < 0 ? "Dr" : "Cr",
                }).ToList();
            var missing = entries.Select(e => e.Ledger).FirstOrDefault(l => !HasLedger(l));
            var date = DateOnly.TryParseExact(Child("DATE"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateOnly?)null;
            if (missing is not null) { errors++; lineErrors.Add($"Ledger '{missing}' does not exist!"); continue; }
            if (date is null) { errors++; lineErrors.Add($"Voucher '{type} {number}' has no valid date!"); continue; }
            if (entries.Count == 0 || Math.Abs(entries.Sum(e => e.Signed)) > 0.005) { errors++; lineErrors.Add($"Voucher totals do not match! ({type} {number})"); continue; }
            var voucher = match ?? new TallyData.Voucher { MasterId = company.Vouchers.Select(v => v.MasterId).DefaultIfEmpty(0).Max() + 1 };
            voucher.AlterId = NextAlterId(company);
            voucher.Date = date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            voucher.Type = type;
            voucher.Number = number;
            voucher.Party = Child("PARTYLEDGERNAME");
            voucher.Narration = Child("NARRATION");
            voucher.Entries = entries;
            // Inventory entries in an imported voucher are dropped here, and the voucher keeps
            // only its ledger entries, whereas TallyPrime imports ALLINVENTORYENTRIES.LIST with
            // the voucher.
            voucher.Inventory = new();
            if (match is null) { company.Vouchers.Add(voucher); created++; } else altered++;
        }
        // LASTVCHID, LASTMID and COMBINED are always 0 in this stub, whereas TallyPrime fills
        // LASTVCHID and LASTMID with the IDs of the last object it imported.
        return "<RESPONSE>"
            + $"<CREATED>{created}</CREATED><ALTERED>{altered}</ALTERED><DELETED>{deleted}</DELETED><LASTVCHID>0</LASTVCHID>"
            + $"<LASTMID>0</LASTMID><COMBINED>0</COMBINED><IGNORED>{ignored}</IGNORED><ERRORS>{errors}</ERRORS><CANCELLED>{cancelled}</CANCELLED>"
            + string.Concat(lineErrors.Select(e => $"<LINEERROR>{X(e)}</LINEERROR>"))
            + "</RESPONSE>";
    }

    private static int NextAlterId(TallyData.Company c) => c.Vouchers.Select(v => v.AlterId).DefaultIfEmpty(0).Max() + 1;

    private static string Flat(string prefix, IEnumerable<string[]> rows)
    {
        var sb = new StringBuilder("<ENVELOPE>");
        foreach (var row in rows)
            for (int i = 0; i < row.Length; i++)
                sb.Append($"<{prefix}{i + 1:00}>{X(row[i])}</{prefix}{i + 1:00}>");
        return sb.Append("</ENVELOPE>").ToString();
    }

    private static string Collection(IEnumerable<string> items) =>
        "<ENVELOPE><HEADER><VERSION>1</VERSION><STATUS>1</STATUS></HEADER><BODY><DESC></DESC><DATA><COLLECTION>"
        + string.Concat(items) + "</COLLECTION></DATA></BODY></ENVELOPE>";

    private static string LineError(string message) => $"<RESPONSE><LINEERROR>{X(message)}</LINEERROR></RESPONSE>";

    private static DateOnly? Date(string text) =>
        DateOnly.TryParseExact(text, new[] { "d-MMM-yyyy", "dd-MMM-yyyy", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    private static double Number(string text) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;

    private static string Parent(string parent) => parent.Equals("Primary", StringComparison.OrdinalIgnoreCase) ? "" : parent;
    private static string Amt(double v) => Math.Round(v, 2).ToString("0.00", CultureInfo.InvariantCulture);
    private static string YesNo(bool b) => b ? "Yes" : "No";
    private static string RemoteId(TallyData.Voucher v) => $"stub-{v.MasterId:D8}";
    private static string X(string s) => SecurityElement.Escape(s) ?? "";
}

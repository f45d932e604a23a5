using System.Globalization;

namespace GarleRia.Export;

/// <summary>
/// One number/date per cell, NEUTRAL sign (mirrors export_xlsx.py). The string
/// never blanks a sign; only an exact-zero balance genuinely shows no side.
/// </summary>
public static class ReportRender
{
    /// <summary>
    /// Indian grouping keeps the last three digits together and then groups in pairs: 12345678.9
    /// becomes "1,23,45,678.90". A negative value gets the U+2212 minus sign, not a hyphen.
    /// </summary>
    public static string Inr(double v, bool lakh = false)
    {
        // Lakh mode divides by 100000 and leaves grouping and sign to F2Comma, so 250000 shows as
        // the F2Comma text of 2.5 followed by " L".
        if (lakh) return PyNum.F2Comma(v / 100000.0) + " L";
        bool neg = v < 0;
        string text = PyNum.F2(Math.Abs(v));
        int dot = text.IndexOf('.');
        // F2 always writes a '.', so dot is never -1 here.
        string whole = text.Substring(0, dot), frac = text[(dot + 1)..];
        if (whole.Length > 3)
        {
            string last3 = whole[^3..];
            string head = whole[..^3];
            var parts = new List<string>();
            while (head.Length > 2)
            {
                parts.Insert(0, head[^2..]);
                head = head[..^2];
            }
            if (head.Length > 0) parts.Insert(0, head);
            parts.Add(last3);
            whole = string.Join(",", parts);
        }
        return (neg ? "−" : "") + whole + "." + frac;
    }

    private static bool Blank(object? x) => x is null || (x is string s && s.Length == 0);

    // Numbers and numeric strings are read as doubles; anything that is
    // neither a number nor a string becomes 0.0.
    private static double F(object? x) => x switch
    {
        double d => d,
        int i => i,
        long l => l,
        string s => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture),
        _ => 0.0,
    };

    public sealed record Unit(double Scale, int Decimals, string Style, string Label);

    /// <summary>
    /// Recognise a display unit: `u:&lt;scale&gt;:&lt;decimals&gt;:&lt;style&gt;` (sent by this
    /// desktop app). Any other mode is not a unit.
    /// </summary>
    public static Unit? UnitOf(string? mode)
    {
        // Missing fields fall back to defaults, so "u:" alone means rupees, two decimals and
        // Indian grouping.
        if (mode is null || !mode.StartsWith("u:")) return null;
        string[] p = mode.Split(':');
        string word = p.Length > 1 ? p[1] : "rupees";
        // Only an exact "0" turns decimals off; any other value, including a blank one, keeps two.
        int dec = p.Length > 2 && p[2] == "0" ? 0 : 2;
        string style = p.Length > 3 ? p[3] : "indian";
        // An unknown unit word gives scale 1, so the amounts are still in rupees.
        var (scale, label) = word switch
        {
            "hundreds" => (100.0, "₹ hundreds"),
            "thousands" => (1000.0, "₹ thousands"),
            "lakhs" => (100000.0, "₹ lakhs"),
            "millions" => (1000000.0, "₹ millions"),
            "crores" => (10000000.0, "₹ crores"),
            _ => (1.0, "₹"),
        };
        return new Unit(scale, dec, style, label);
    }

    /// <summary>Header suffix for a display mode; plain "₹" when the mode is neither a unit nor lakh.</summary>
    public static string AmountsIn(string? mode) => UnitOf(mode)?.Label ?? (mode == "lakh" ? "₹ lakh" : "₹");

    /// <summary>
    /// The number actually shown after scaling and rounding. Round-half-up on the
    /// decimal: 1,234,565 hundreds is 12,345.65, not 12,345.6499…, and a raw
    /// float division would print .64 and break the /100 proof we print.
    /// </summary>
    public static double Scaled(double v, Unit u)
    {
        // Converting a double outside decimal's range (about 7.9e28) throws OverflowException.
        // Huge values then round in double instead, and they can show float error.
        try
        {
            // The division happens in decimal, so halves round as the printed digits suggest:
            // 123456.5 in thousands becomes 123.46, not 123.45.
            decimal r = decimal.Round((decimal)v / (decimal)u.Scale, u.Decimals, MidpointRounding.AwayFromZero);
            return (double)r;
        }
        catch (OverflowException)
        {
            return Math.Round(v / u.Scale, u.Decimals, MidpointRounding.AwayFromZero);
        }
    }

    private static string Group(string whole, string style)
    {
        // Whole parts of three digits or fewer never get a separator in any style.
        if (style == "plain" || whole.Length <= 3) return whole;
        if (style == "international")
        {
            var parts = new List<string>();
            // In international style, 1234567 becomes "1,234,567".
            while (whole.Length > 3)
            {
                parts.Insert(0, whole[^3..]);
                whole = whole[..^3];
            }
            parts.Insert(0, whole);
            return string.Join(",", parts);
        }
        // The default (Indian) style groups 1234567 as "12,34,567".
        string last3 = whole[^3..];
        string head = whole[..^3];
        var groups = new List<string>();
        while (head.Length > 2)
        {
            groups.Insert(0, head[^2..]);
            head = head[..^2];
        }
        if (head.Length > 0) groups.Insert(0, head);
        groups.Add(last3);
        return string.Join(",", groups);
    }

    /// <summary>
    /// Neutral number in the chosen unit, with no decimals when the unit asks
    /// for none and two otherwise.
    /// </summary>
    public static string UnitText(double v, Unit u)
    {
        double shown = Scaled(v, u);
        bool neg = shown < 0;
        // InvariantCulture: the active thread culture (e.g. de-DE from LANG)
        // would use a different decimal separator, while Group and the split
        // below rely on "." as the decimal point.
        string text = Math.Abs(shown).ToString(u.Decimals == 0 ? "F0" : "F2", CultureInfo.InvariantCulture);
        int dot = text.IndexOf('.');
        string whole = dot < 0 ? text : text[..dot];
        string frac = dot < 0 ? "" : text[dot..];
        string body = Group(whole, u.Style) + frac;
        // A value that rounds to zero, such as -0.001 with two decimals, prints "0.00" with no
        // sign.
        if (neg && body.Trim('0', '.', ',').Length > 0)
            return (u.Style == "plain" ? "-" : "−") + body;
        return body;
    }

    private static string Zero(string? mode)
    {
        Unit? u = UnitOf(mode);
        return u is not null && u.Decimals == 0 ? "0" : "0.00";
    }

    public static string FmtAmount(object? x, string mode = "indian")
    {
        // Null and empty string stay blank, while 0 prints as a zero.
        if (Blank(x)) return "";
        Unit? u = UnitOf(mode);
        if (u is not null) return UnitText(F(x), u);
        if (mode == "plain") return PyNum.F2(F(x));
        return Inr(F(x), mode == "lakh");
    }

    public static string FmtBalance(object? x, string mode = "indian")
    {
        if (Blank(x)) return "";
        double v = F(x);
        // Zero shows as a bare zero with no side, also when it only becomes
        // zero after scaling (a unit, or lakh below 500) — otherwise it would print "0.00 Dr".
        if (Math.Abs(v) < 0.005) return Zero(mode);
        Unit? u = UnitOf(mode);
        if ((u is not null && Scaled(v, u) == 0) || (mode == "lakh" && Math.Abs(v) < 500))
            return Zero(mode);
        // Positive balances are debits and negative ones are credits. The amount is formatted from
        // its absolute value, so the side word is the only sign shown.
        return FmtAmount(Math.Abs(v), mode) + " " + (v > 0 ? "Dr" : "Cr");
    }

    public static string FmtSigned(object? x, string mode = "indian")
    {
        if (Blank(x)) return "";
        double v = F(x);
        if (Math.Abs(v) < 0.005) return Zero(mode);
        Unit? u = UnitOf(mode);
        if ((u is not null && Scaled(v, u) == 0) || (mode == "lakh" && Math.Abs(v) < 500))
            return Zero(mode);
        // Zero was handled above, so every result here carries an explicit sign.
        return (v > 0 ? "+" : u?.Style == "plain" || mode == "plain" ? "-" : "−") + FmtAmount(Math.Abs(v), mode);
    }

    public static string FmtDate(object? x)
    {
        if (x is DateOnly d) return d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        return Blank(x) ? "" : Py.Str(x);
    }

    public static string CellText(Col col, object? value, string mode = "indian") =>
        col.Kind switch
        {
            "num" when value is string s => s,
            "num" => Blank(value) ? "" : FmtAmount(value, mode),
            "bal" when value is string s => s,
            "bal" => col.Sign ? FmtSigned(value, mode) : FmtBalance(value, mode),
            "date" => FmtDate(value),
            _ => value is null ? "" : Py.Str(value),
        };

    /// <summary>"05 Feb 2026 to 05 Aug 2026" under the STRING period contract.</summary>
    public static string PeriodText(string dateFrom, string dateTo)
    {
        string T(string iso) => Py.D(iso).ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
        return T(dateFrom) + " to " + T(dateTo);
    }

    // --- sync-diff diagnosis (Python api._diagnose_diff) ---------------------

    private static double Abs0(System.Text.Json.Nodes.JsonNode? n) => n is null ? 0.0 : Math.Abs(n.GetValue<double>());

    /// <summary>First non-zero value among the candidates (debit/credit field sets can differ).</summary>
    private static double Or(params System.Text.Json.Nodes.JsonNode?[] ns)
    {
        foreach (var n in ns)
        {
            double v = n is null ? 0.0 : n.GetValue<double>();
            if (v != 0.0) return v;
        }
        return 0.0;
    }

    public static System.Text.Json.Nodes.JsonObject? Diagnose(Book book, System.Text.Json.Nodes.JsonArray controls)
    {
        // Null means every control passed and there is nothing to explain.
        if (controls.All(c => c!["passed"]!.GetValue<bool>())) return null;
        static System.Text.Json.Nodes.JsonObject Res(string kind, string text) =>
            new() { ["kind"] = kind, ["text"] = text };
        var bad = new List<System.Text.Json.Nodes.JsonObject>();
        foreach (var c in controls)
        {
            string? key = c!["key"]?.GetValue<string>();
            if ((key == "tb" || key == "balances" || key == "vouchers" || key == "tie") && c["rows"] is { } rows)
            {
                foreach (var r in rows.AsArray())
                    if (!r!["ok"]!.GetValue<bool>())
                        bad.Add(r.AsObject());
            }
        }
        bool haveVouchers = book.VoucherOrder.Count > 0;
        // This check comes first. Without vouchers, the opening or movement explanations would
        // point at the wrong cause.
        if (bad.Count > 0 && !haveVouchers)
            return Res("no_vouchers", "Tally's balances changed during this period, but Tally sent no vouchers for it. Check that the right company and financial year are open in Tally, then sync again.");
        // This applies only when every bad row's closing difference rounds to zero, so just the
        // openings moved.
        if (bad.Count > 0 && bad.All(r => Math.Abs(Or(r["closing_diff"])) < 0.005))
            // Identical movements over different balances == opening drift; never
            // the upload/divergence explanation.
            return Res("opening", $"{bad.Count} ledger{(bad.Count != 1 ? "s have" : " has")} a different opening balance in Tally than " +
                "when Elvolia last synced (closing balances match). Sync again and prepare the report.");
        if (bad.Count > 0)
        {
            var big = bad[0];
            // closing_diff is preferred, and diff is used only when closing_diff is zero or
            // missing. On a tie, the first largest row wins.
            double amt = Math.Abs(Or(big["closing_diff"], big["diff"]));
            foreach (var r in bad.Skip(1))
            {
                double a = Math.Abs(Or(r["closing_diff"], r["diff"]));
                if (a > amt) { big = r; amt = a; }
            }
            double cdiff = Math.Abs(Or(big["closing_diff"], big["diff"]));
            // When both closing_diff and diff are zero, the opening difference is reported so the
            // message never quotes ₹0.00.
            if (cdiff == 0.0) cdiff = Math.Abs(Or(big["opening_diff"]));
            return Res("changed", $"{bad.Count} ledger{(bad.Count != 1 ? "s differ" : " differs")} from Tally's Trial Balance — the largest is " +
                $"“{big["ledger"]?.GetValue<string>()}” by ₹{PyNum.F2Comma(cdiff)}. This usually means entries were added or changed in Tally " +
                "after the last sync, or some vouchers didn't come across. Sync again and prepare the report.");
        }
        // Debit/credit mismatches are reported only when no ledger row failed, because a ledger
        // difference takes priority.
        var drcr = controls.FirstOrDefault(c =>
        {
            string? k = c!["key"]?.GetValue<string>();
            return (k == "drcr" || k == "vouchers") && (c["bad"]?.AsArray().Count ?? 0) > 0;
        });
        if (drcr != null)
        {
            int nn = drcr["bad"]!.AsArray().Count;
            return Res("drcr", $"{nn} voucher{(nn != 1 ? "s" : "")} came across with debit not equal to credit. " +
                "Sync again; if it repeats, open those vouchers in Tally and save them once.");
        }
        // This is reached when some control failed but none of the known row or voucher lists
        // explain it.
        return Res("other", "A difference was found between the report and Tally. Sync again and prepare the report.");
    }
}

/*
 * Turns a Report into the bytes of a one-sheet .xlsx file. Build chooses an amount unit and writes
 * the worksheet XML into a StringBuilder: column widths, title rows, a header row, then one row
 * per report row with typed cells. It zips that sheet with fixed package parts and a stylesheet
 * generated from the same unit. Cells name their style by index, so the style constants, the
 * cellXfs order in Styles and the bold offset of one must stay in step.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace GarleRia.Export;

/// <summary>
/// Writes a report as a minimal SpreadsheetML (.xlsx) package by hand: one worksheet, one
/// number/date per cell with a neutral sign, balances shown Dr/Cr through the number format.
/// </summary>
public static class XlsxWriter
{
    // Cell styles, in the order of cellXfs below; the bold twin of each is the next index.
    private const int Text = 0, Number = 2, Balance = 4, Date = 6;

    /// <summary>The report as the bytes of an .xlsx file, with the firm, GSTIN, name and period on top.</summary>
    public static byte[] Build(Report rep, string firm, string gstin)
    {
        // The amount unit of the report; lakh and the plain modes show two decimals, scaled as on screen.
        var mode = rep.Config.AmountFormat;
        // This fallback is taken only when UnitOf gives null. It uses a scale of 100000 for "lakh"
        // and 1 otherwise, with two decimals, and gives the "plain" style, which makes Styles drop
        // the thousands separator, only to the plain mode.
        var unit = ReportRender.UnitOf(mode)
            ?? new ReportRender.Unit(mode == "lakh" ? 100000.0 : 1.0, 2, mode == "plain" ? "plain" : "indian", ReportRender.AmountsIn(mode));

        var sheet = new StringBuilder();
        sheet.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>")
             .Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
        if (rep.Columns.Count > 0) sheet.Append("<cols>");
        // Each column as wide as its header or longest text, amounts at least wide enough for a crore with Dr/Cr.
        for (int c = 0; c < rep.Columns.Count; c++)
        {
            var col = rep.Columns[c];
            // Only string values count toward the width, while amounts and dates get a fixed
            // floor. A "num" column labelled "Amount" with no string cells gives max(6, 18) = 18
            // and so a width of 20, and a 100-character text column is capped at 60.
            var widest = rep.Rows.Select(r => r.Cells.TryGetValue(col.Key, out var v) && v is string s ? s.Length : 0)
                .Append(col.Label.Length).Append(col.Kind is "num" or "bal" ? 18 : col.Kind == "date" ? 11 : 0).Max();
            sheet.Append($"<col min=\"{c + 1}\" max=\"{c + 1}\" width=\"{Math.Min(widest + 2, 60)}\" customWidth=\"1\"/>");
        }
        if (rep.Columns.Count > 0) sheet.Append("</cols>");
        sheet.Append("<sheetData>");
        int rowNo = 0;
        void TextRow(string text, bool bold)
        {
            rowNo++;
            sheet.Append($"<row r=\"{rowNo}\">");
            TextCell(sheet, Ref(0, rowNo), text, bold);
            sheet.Append("</row>");
        }
        // Empty firm and GSTIN rows are skipped, so the header row moves. With both present the
        // title fills rows 1 to 4 and the header is row 6; with neither, rows 1 and 2 and the
        // header row 4.
        if (firm.Length > 0) TextRow(firm, true);
        if (gstin.Length > 0) TextRow("GSTIN: " + gstin, false);
        TextRow(rep.Name, true);
        TextRow(ReportRender.PeriodText(rep.DateFrom, rep.DateTo) + " (amounts in " + unit.Label + ")", false);

        rowNo += 2;   // one empty row before the header
        sheet.Append($"<row r=\"{rowNo}\">");
        for (int c = 0; c < rep.Columns.Count; c++) TextCell(sheet, Ref(c, rowNo), rep.Columns[c].Label, true);
        sheet.Append("</row>");

        foreach (var row in rep.Rows)
        {
            rowNo++;
            bool bold = row.Kind != "data";
            sheet.Append($"<row r=\"{rowNo}\">");
            for (int c = 0; c < rep.Columns.Count; c++)
            {
                var col = rep.Columns[c];
                var value = row.Cells.TryGetValue(col.Key, out var v) ? v : null;
                var at = Ref(c, rowNo);
                // b shifts a style to its bold twin at the next cellXfs index, and any row whose
                // Kind is not "data" is bold in every cell.
                int b = bold ? 1 : 0;
                // Only a double in a "num" or "bal" column becomes a number cell. A double in
                // another column, any other value, or a missing key (null) goes to the text
                // branch.
                if (value is double d && col.Kind is "num" or "bal")
                {
                    // Only unsigned balance columns take the Dr/Cr format. Signed ones and "num"
                    // columns use the plain number format and keep their minus sign.
                    int style = col.Kind == "bal" && !col.Sign ? Balance : Number;
                    // "R" with the invariant culture writes a round-trippable value with a dot as
                    // the decimal separator on any machine. Grouping, decimals and Dr/Cr come from
                    // the style, not from this text.
                    sheet.Append($"<c r=\"{at}\" s=\"{style + b}\"><v>{ReportRender.Scaled(d, unit).ToString("R", CultureInfo.InvariantCulture)}</v></c>");
                }
                else if (value is DateOnly day)
                {
                    // Dates are stored as serial day numbers, the way spreadsheets hold them: the
                    // base day here gives 0 and each later day adds one, and the date style
                    // displays them.
                    sheet.Append($"<c r=\"{at}\" s=\"{Date + b}\"><v>{day.DayNumber - new DateOnly(1899, 12, 30).DayNumber}</v></c>");
                }
                else
                {
                    var text = value as string ?? ReportRender.CellText(col, value, mode);
                    if (text.Length > 0) TextCell(sheet, at, text, bold);
                }
            }
            sheet.Append("</row>");
        }
        sheet.Append("</sheetData></worksheet>");

        // leaveOpen keeps the MemoryStream usable after the archive is disposed. The archive must
        // be disposed first, at the end of the braced block, so that its central directory is
        // written before ToArray copies the bytes.
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Put(string name, string xml)
            {
                // In Create mode only one entry may be open at a time, so each writer is disposed
                // before the next Put. UTF-8 without a byte order mark matches each part's
                // declaration.
                using var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
                w.Write(xml);
            }
            Put("[Content_Types].xml", ContentTypes);
            Put("_rels/.rels", RootRels);
            Put("xl/workbook.xml", Workbook);
            Put("xl/_rels/workbook.xml.rels", WorkbookRels);
            Put("xl/styles.xml", Styles(unit));
            Put("xl/worksheets/sheet1.xml", sheet.ToString());
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Inline string cells keep their text in the cell, so no shared-strings part is needed. The
    /// text is escaped for XML after SanitizeXml, and xml:space="preserve" keeps spaces at its
    /// edges.
    /// </summary>
    private static void TextCell(StringBuilder sb, string at, string text, bool bold) =>
        sb.Append($"<c r=\"{at}\" t=\"inlineStr\" s=\"{Text + (bold ? 1 : 0)}\"><is><t xml:space=\"preserve\">")
          .Append(SecurityElement.Escape(XMLProcessor.SanitizeXml(text)))
          .Append("</t></is></c>");

    /// <summary>A1-style reference of a zero-based column and a one-based row.</summary>
    private static string Ref(int col, int row)
    {
        // Columns are named in bijective base 26: n starts at col + 1 and each pass prepends one
        // letter. Column 0 gives A and 25 gives Z, 26 gives AA (n = 27 yields A, then n = 1 yields
        // A), and 701 gives ZZ.
        var name = "";
        for (int n = col + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name + row.ToString(CultureInfo.InvariantCulture);
    }

    private static string Styles(ReportRender.Unit unit)
    {
        var num = (unit.Style == "plain" ? "0" : "#,##0") + (unit.Decimals == 0 ? "" : ".00");
        var zero = unit.Decimals == 0 ? "0" : "0.00";
        // The three sections cover positive, negative and zero values. The negative section has no
        // minus sign, so none is shown: 1500 reads "1,500.00 Dr", -1500 reads "1,500.00 Cr" and 0
        // reads "0.00".
        var bal = $"{num} \"Dr\";{num} \"Cr\";{zero}";
        // Custom format ids start at 164 because lower ids belong to built-in formats. The cellXfs
        // entries follow the constants (text, number 164, balance 165, date 166), each followed by
        // its bold twin on font 1. The formats are escaped because the balance code contains
        // quotes.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
            + "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
            + $"<numFmts count=\"3\"><numFmt numFmtId=\"164\" formatCode=\"{SecurityElement.Escape(num)}\"/>"
            + $"<numFmt numFmtId=\"165\" formatCode=\"{SecurityElement.Escape(bal)}\"/>"
            + "<numFmt numFmtId=\"166\" formatCode=\"dd\\-mm\\-yyyy\"/></numFmts>"
            + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
            + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
            + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
            + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
            + "<cellXfs count=\"8\">"
            + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
            + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>"
            + "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
            + "<xf numFmtId=\"164\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\"/>"
            + "<xf numFmtId=\"165\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
            + "<xf numFmtId=\"165\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\"/>"
            + "<xf numFmtId=\"166\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
            + "<xf numFmtId=\"166\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\"/>"
            + "</cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>"
            + "</styleSheet>";
    }

    private const string ContentTypes = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
        + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
        + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
        + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
        + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
        + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
        + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
        + "</Types>";

    private const string RootRels = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
        + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
        + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"
        + "</Relationships>";

    private const string Workbook = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
        + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
        + "<sheets><sheet name=\"Report\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>";

    private const string WorkbookRels = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
        + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
        + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
        + "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>"
        + "</Relationships>";
}

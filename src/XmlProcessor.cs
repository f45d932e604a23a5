/*
 * Builds export request envelopes for the accounting package's HTTP interface and turns its
 * replies into typed rows, names and import counts. Each builder escapes the company name and
 * dates and embeds an inline report whose FIELD XMLTAGs (F01, G01, LD01 and so on) are the exact
 * markers the matching flat parser later splits on, so a tag and its parser must change together.
 * The flat parsers treat the reply as text rather than XML: they erase closing tags, turn each
 * first-column tag into a row break and every other tag into a column break. Replies read as XML
 * go through SanitizeXml and TryParseRobustly, and the Day Book parser reads each voucher block on
 * its own.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace GarleRia;

/// <summary>
/// Tally's native HTTP endpoint returns sloppy XML: stray control characters that
/// make strict XML parsers throw, and fields that can come back empty.
///
/// SanitizeXml strips characters that are invalid in XML 1.0, and every
/// parser reads fields defensively: no field is assumed to exist.
///
/// Company names are read from several candidate elements, with the active
/// company (if one is marked) moved to the front.
/// </summary>
public static class XMLProcessor
{
    /// <summary>
    /// Returns the input instance unchanged when every char is allowed, so the common case costs
    /// one scan and no allocation. Allowed are tab, LF, CR, 0x20–0xD7FF, 0xE000–0xFFFD and a
    /// surrogate pair (a character above 0xFFFF, such as an emoji); everything else is removed,
    /// including a lone surrogate code unit. Example: "a" +
    /// U+0001 + "b" creates the builder at index 1 holding "a", skips the bad char, appends "b" and
    /// returns "ab". Null and empty are returned as given.
    /// </summary>
    public static string SanitizeXml(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        // The builder stays null until the first invalid char, so its presence is what marks the
        // output as different from the input.
        StringBuilder? sb = null;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            bool valid =
                c == '\t' || c == '\n' || c == '\r' ||
                (c >= 0x20 && c <= 0xD7FF) ||
                (c >= 0xE000 && c <= 0xFFFD) ||
                (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) ||
                (char.IsLowSurrogate(c) && i > 0 && char.IsHighSurrogate(text[i - 1]));

            if (valid)
            {
                // While sb is null the valid chars are not copied one by one; the whole valid
                // prefix is copied in one call when the first bad char turns up.
                sb?.Append(c);
            }
            else if (sb is null)
            {
                // First invalid char at index i: the valid prefix text[0..i) is copied and the bad
                // char is left out. Later invalid chars match neither branch and are simply
                // skipped.
                sb = new StringBuilder(text.Length);
                sb.Append(text, 0, i);
            }
        }
        return sb?.ToString() ?? text;
    }

    // -------------------------------------------------------------
    // Request builders
    // -------------------------------------------------------------

    public static string BuildCoaExportRequestXml(string companyName)
    {
        // The escaped name goes into SVCURRENTCOMPANY, which picks the company the report runs
        // against; an unescaped & or < in a name would break the envelope.
        string escapedCompany = XmlEscape(companyName);
        // The envelope defines an inline report chain REPORT → FORM → PART → LINE, the LINE
        // repeated once per ledger of the collection, each FIELD writing its value under its
        // XMLTAG; the HEADER ID must equal the REPORT name. F01 is the name, F02 the parent with
        // the Primary root emptied, F03 the opening balance negated when it is a debit, so debits
        // arrive negative and credits positive, with any "(-)" rewritten to "-".
        // ParseCoaResponseFlat splits on exactly these F tags.
        return
            "<ENVELOPE>" +
              "<HEADER>" +
                "<VERSION>1</VERSION>" +
                "<TALLYREQUEST>Export</TALLYREQUEST>" +
                "<TYPE>Data</TYPE>" +
                "<ID>ElvoliaCoaReport</ID>" +
              "</HEADER>" +
              "<BODY>" +
                "<DESC>" +
                  "<STATICVARIABLES>" +
                    "<SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>" +
                    $"<SVCURRENTCOMPANY>{escapedCompany}</SVCURRENTCOMPANY>" +
                  "</STATICVARIABLES>" +
                  "<TDL>" +
                    "<TDLMESSAGE>" +
                      "<REPORT NAME=\"ElvoliaCoaReport\">" +
                        "<FORMS>ElvoliaCoaForm</FORMS>" +
                      "</REPORT>" +
                      "<FORM NAME=\"ElvoliaCoaForm\">" +
                        "<PARTS>ElvoliaCoaPart</PARTS>" +
                      "</FORM>" +
                      "<PART NAME=\"ElvoliaCoaPart\">" +
                        "<LINES>ElvoliaCoaLine</LINES>" +
                        "<REPEAT>ElvoliaCoaLine : ElvoliaCoaCollection</REPEAT>" +
                        "<SCROLLED>Vertical</SCROLLED>" +
                      "</PART>" +
                      "<LINE NAME=\"ElvoliaCoaLine\">" +
                        "<FIELDS>Fld01,Fld02,Fld03</FIELDS>" +
                      "</LINE>" +
                      "<FIELD NAME=\"Fld01\">" +
                        "<SET>$Name</SET>" +
                        "<XMLTAG>F01</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld02\">" +
                        "<SET>if $$IsEqual:$Parent:$$SysName:Primary then \"\" else $Parent</SET>" +
                        "<XMLTAG>F02</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld03\">" +
                        "<SET>$$StringFindAndReplace:" +
                          "(if $$IsDebit:$OpeningBalance then -$$NumValue:$OpeningBalance else $$NumValue:$OpeningBalance)" +
                          ":\"(-)\":\"-\"" +
                        "</SET>" +
                        "<XMLTAG>F03</XMLTAG>" +
                      "</FIELD>" +
                      "<COLLECTION NAME=\"ElvoliaCoaCollection\">" +
                        "<TYPE>Ledger</TYPE>" +
                      "</COLLECTION>" +
                    "</TDLMESSAGE>" +
                  "</TDL>" +
                "</DESC>" +
              "</BODY>" +
            "</ENVELOPE>";
    }

    /// <summary>
    /// Plain collection with one FIELD per column, the same mechanism the COA report uses.
    /// </summary>
    public static string BuildGroupsExportRequestXml(string companyName)
    {
        string escapedCompany = XmlEscape(companyName);
        // Same report shape over the Group collection: G01 is the group name and G02 its parent,
        // emptied for groups directly under Primary. ParseGroupsResponseFlat keys on the G prefix,
        // so any tag rename must be mirrored there.
        return
            "<ENVELOPE>" +
              "<HEADER>" +
                "<VERSION>1</VERSION>" +
                "<TALLYREQUEST>Export</TALLYREQUEST>" +
                "<TYPE>Data</TYPE>" +
                "<ID>ElvoliaGroupsReport</ID>" +
              "</HEADER>" +
              "<BODY>" +
                "<DESC>" +
                  "<STATICVARIABLES>" +
                    "<SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>" +
                    $"<SVCURRENTCOMPANY>{escapedCompany}</SVCURRENTCOMPANY>" +
                  "</STATICVARIABLES>" +
                  "<TDL>" +
                    "<TDLMESSAGE>" +
                      "<REPORT NAME=\"ElvoliaGroupsReport\">" +
                        "<FORMS>ElvoliaGroupsForm</FORMS>" +
                      "</REPORT>" +
                      "<FORM NAME=\"ElvoliaGroupsForm\">" +
                        "<PARTS>ElvoliaGroupsPart</PARTS>" +
                      "</FORM>" +
                      "<PART NAME=\"ElvoliaGroupsPart\">" +
                        "<LINES>ElvoliaGroupsLine</LINES>" +
                        "<REPEAT>ElvoliaGroupsLine : ElvoliaGroupsCollection</REPEAT>" +
                        "<SCROLLED>Vertical</SCROLLED>" +
                      "</PART>" +
                      "<LINE NAME=\"ElvoliaGroupsLine\">" +
                        "<FIELDS>Fld01,Fld02</FIELDS>" +
                      "</LINE>" +
                      "<FIELD NAME=\"Fld01\">" +
                        "<SET>$Name</SET>" +
                        "<XMLTAG>G01</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld02\">" +
                        "<SET>if $$IsEqual:$Parent:$$SysName:Primary then \"\" else $Parent</SET>" +
                        "<XMLTAG>G02</XMLTAG>" +
                      "</FIELD>" +
                      "<COLLECTION NAME=\"ElvoliaGroupsCollection\">" +
                        "<TYPE>Group</TYPE>" +
                      "</COLLECTION>" +
                    "</TDLMESSAGE>" +
                  "</TDL>" +
                "</DESC>" +
              "</BODY>" +
            "</ENVELOPE>";
    }

    /// <summary>
    /// Stock groups: name and parent under SG01/SG02, with the parent emptied at the Primary root;
    /// ParseStockGroupsResponseFlat reads them back in that order.
    /// </summary>
    public static string BuildStockGroupsExportRequestXml(string companyName)
    {
        string escapedCompany = XmlEscape(companyName);
        return
            "<ENVELOPE>" +
              "<HEADER>" +
                "<VERSION>1</VERSION>" +
                "<TALLYREQUEST>Export</TALLYREQUEST>" +
                "<TYPE>Data</TYPE>" +
                "<ID>ElvoliaStockGroupsReport</ID>" +
              "</HEADER>" +
              "<BODY>" +
                "<DESC>" +
                  "<STATICVARIABLES>" +
                    "<SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>" +
                    $"<SVCURRENTCOMPANY>{escapedCompany}</SVCURRENTCOMPANY>" +
                  "</STATICVARIABLES>" +
                  "<TDL>" +
                    "<TDLMESSAGE>" +
                      "<REPORT NAME=\"ElvoliaStockGroupsReport\">" +
                        "<FORMS>ElvoliaStockGroupsForm</FORMS>" +
                      "</REPORT>" +
                      "<FORM NAME=\"ElvoliaStockGroupsForm\">" +
                        "<PARTS>ElvoliaStockGroupsPart</PARTS>" +
                      "</FORM>" +
                      "<PART NAME=\"ElvoliaStockGroupsPart\">" +
                        "<LINES>ElvoliaStockGroupsLine</LINES>" +
                        "<REPEAT>ElvoliaStockGroupsLine : ElvoliaStockGroupsCollection</REPEAT>" +
                        "<SCROLLED>Vertical</SCROLLED>" +
                      "</PART>" +
                      "<LINE NAME=\"ElvoliaStockGroupsLine\">" +
                        "<FIELDS>Fld01,Fld02</FIELDS>" +
                      "</LINE>" +
                      "<FIELD NAME=\"Fld01\">" +
                        "<SET>$Name</SET>" +
                        "<XMLTAG>SG01</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld02\">" +
                        "<SET>if $$IsEqual:$Parent:$$SysName:Primary then \"\" else $Parent</SET>" +
                        "<XMLTAG>SG02</XMLTAG>" +
                      "</FIELD>" +
                      "<COLLECTION NAME=\"ElvoliaStockGroupsCollection\">" +
                        "<TYPE>StockGroup</TYPE>" +
                      "</COLLECTION>" +
                    "</TDLMESSAGE>" +
                  "</TDL>" +
                "</DESC>" +
              "</BODY>" +
            "</ENVELOPE>";
    }

    /// <summary>
    /// Stock items: SI01 name, SI02 parent emptied at Primary, SI03 base units emptied when they
    /// equal the system NotApplicable value. ParseStockItemsResponseFlat maps these three columns
    /// positionally, so the FIELDS order here fixes its column order.
    /// </summary>
    public static string BuildStockItemsExportRequestXml(string companyName)
    {
        string escapedCompany = XmlEscape(companyName);
        return
            "<ENVELOPE>" +
              "<HEADER>" +
                "<VERSION>1</VERSION>" +
                "<TALLYREQUEST>Export</TALLYREQUEST>" +
                "<TYPE>Data</TYPE>" +
                "<ID>ElvoliaStockItemsReport</ID>" +
              "</HEADER>" +
              "<BODY>" +
                "<DESC>" +
                  "<STATICVARIABLES>" +
                    "<SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>" +
                    $"<SVCURRENTCOMPANY>{escapedCompany}</SVCURRENTCOMPANY>" +
                  "</STATICVARIABLES>" +
                  "<TDL>" +
                    "<TDLMESSAGE>" +
                      "<REPORT NAME=\"ElvoliaStockItemsReport\">" +
                        "<FORMS>ElvoliaStockItemsForm</FORMS>" +
                      "</REPORT>" +
                      "<FORM NAME=\"ElvoliaStockItemsForm\">" +
                        "<PARTS>ElvoliaStockItemsPart</PARTS>" +
                      "</FORM>" +
                      "<PART NAME=\"ElvoliaStockItemsPart\">" +
                        "<LINES>ElvoliaStockItemsLine</LINES>" +
                        "<REPEAT>ElvoliaStockItemsLine : ElvoliaStockItemsCollection</REPEAT>" +
                        "<SCROLLED>Vertical</SCROLLED>" +
                      "</PART>" +
                      "<LINE NAME=\"ElvoliaStockItemsLine\">" +
                        "<FIELDS>Fld01,Fld02,Fld03</FIELDS>" +
                      "</LINE>" +
                      "<FIELD NAME=\"Fld01\">" +
                        "<SET>$Name</SET>" +
                        "<XMLTAG>SI01</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld02\">" +
                        "<SET>if $$IsEqual:$Parent:$$SysName:Primary then \"\" else $Parent</SET>" +
                        "<XMLTAG>SI02</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld03\">" +
                        "<SET>if $$IsEqual:$BaseUnits:$$SysName:NotApplicable then \"\" else $BaseUnits</SET>" +
                        "<XMLTAG>SI03</XMLTAG>" +
                      "</FIELD>" +
                      "<COLLECTION NAME=\"ElvoliaStockItemsCollection\">" +
                        "<TYPE>StockItem</TYPE>" +
                      "</COLLECTION>" +
                    "</TDLMESSAGE>" +
                  "</TDL>" +
                "</DESC>" +
              "</BODY>" +
            "</ENVELOPE>";
    }

    /// <summary>
    /// Units carry no parent, so there is no Primary handling; SU01 holds $Symbol and SU02
    /// $FormalName, which ParseStockUnitsResponseFlat reads as symbol and formal name.
    /// </summary>
    public static string BuildStockUnitsExportRequestXml(string companyName)
    {
        string escapedCompany = XmlEscape(companyName);
        return
            "<ENVELOPE>" +
              "<HEADER>" +
                "<VERSION>1</VERSION>" +
                "<TALLYREQUEST>Export</TALLYREQUEST>" +
                "<TYPE>Data</TYPE>" +
                "<ID>ElvoliaStockUnitsReport</ID>" +
              "</HEADER>" +
              "<BODY>" +
                "<DESC>" +
                  "<STATICVARIABLES>" +
                    "<SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>" +
                    $"<SVCURRENTCOMPANY>{escapedCompany}</SVCURRENTCOMPANY>" +
                  "</STATICVARIABLES>" +
                  "<TDL>" +
                    "<TDLMESSAGE>" +
                      "<REPORT NAME=\"ElvoliaStockUnitsReport\">" +
                        "<FORMS>ElvoliaStockUnitsForm</FORMS>" +
                      "</REPORT>" +
                      "<FORM NAME=\"ElvoliaStockUnitsForm\">" +
                        "<PARTS>ElvoliaStockUnitsPart</PARTS>" +
                      "</FORM>" +
                      "<PART NAME=\"ElvoliaStockUnitsPart\">" +
                        "<LINES>ElvoliaStockUnitsLine</LINES>" +
                        "<REPEAT>ElvoliaStockUnitsLine : ElvoliaStockUnitsCollection</REPEAT>" +
                        "<SCROLLED>Vertical</SCROLLED>" +
                      "</PART>" +
                      "<LINE NAME=\"ElvoliaStockUnitsLine\">" +
                        "<FIELDS>Fld01,Fld02</FIELDS>" +
                      "</LINE>" +
                      "<FIELD NAME=\"Fld01\">" +
                        "<SET>$Symbol</SET>" +
                        "<XMLTAG>SU01</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld02\">" +
                        "<SET>$FormalName</SET>" +
                        "<XMLTAG>SU02</XMLTAG>" +
                      "</FIELD>" +
                      "<COLLECTION NAME=\"ElvoliaStockUnitsCollection\">" +
                        "<TYPE>Unit</TYPE>" +
                      "</COLLECTION>" +
                    "</TDLMESSAGE>" +
                  "</TDL>" +
                "</DESC>" +
              "</BODY>" +
            "</ENVELOPE>";
    }

    /// <summary>
    /// VT02 is $Parent exactly as the server prints it, without the Primary-to-empty mapping the
    /// group reports apply, so a top-level type's parent is not guaranteed to come back empty.
    /// </summary>
    public static string BuildVoucherTypesExportRequestXml(string companyName)
    {
        string escapedCompany = XmlEscape(companyName);
        return
            "<ENVELOPE>" +
              "<HEADER>" +
                "<VERSION>1</VERSION>" +
                "<TALLYREQUEST>Export</TALLYREQUEST>" +
                "<TYPE>Data</TYPE>" +
                "<ID>ElvoliaVoucherTypesReport</ID>" +
              "</HEADER>" +
              "<BODY>" +
                "<DESC>" +
                  "<STATICVARIABLES>" +
                    "<SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>" +
                    $"<SVCURRENTCOMPANY>{escapedCompany}</SVCURRENTCOMPANY>" +
                  "</STATICVARIABLES>" +
                  "<TDL>" +
                    "<TDLMESSAGE>" +
                      "<REPORT NAME=\"ElvoliaVoucherTypesReport\">" +
                        "<FORMS>ElvoliaVoucherTypesForm</FORMS>" +
                      "</REPORT>" +
                      "<FORM NAME=\"ElvoliaVoucherTypesForm\">" +
                        "<PARTS>ElvoliaVoucherTypesPart</PARTS>" +
                      "</FORM>" +
                      "<PART NAME=\"ElvoliaVoucherTypesPart\">" +
                        "<LINES>ElvoliaVoucherTypesLine</LINES>" +
                        "<REPEAT>ElvoliaVoucherTypesLine : ElvoliaVoucherTypesCollection</REPEAT>" +
                        "<SCROLLED>Vertical</SCROLLED>" +
                      "</PART>" +
                      "<LINE NAME=\"ElvoliaVoucherTypesLine\">" +
                        "<FIELDS>Fld01,Fld02</FIELDS>" +
                      "</LINE>" +
                      "<FIELD NAME=\"Fld01\">" +
                        "<SET>$Name</SET>" +
                        "<XMLTAG>VT01</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld02\">" +
                        "<SET>$Parent</SET>" +
                        "<XMLTAG>VT02</XMLTAG>" +
                      "</FIELD>" +
                      "<COLLECTION NAME=\"ElvoliaVoucherTypesCollection\">" +
                        "<TYPE>VoucherType</TYPE>" +
                      "</COLLECTION>" +
                    "</TDLMESSAGE>" +
                  "</TDL>" +
                "</DESC>" +
              "</BODY>" +
            "</ENVELOPE>";
    }

    /// <summary>
    /// A one-field report over the TDSRATE collection; only names are exported, under NP01, which
    /// ParseTdsNaturesResponseFlat reads.
    /// </summary>
    public static string BuildTdsNaturesExportRequestXml(string companyName)
    {
        string escapedCompany = XmlEscape(companyName);
        return
            "<ENVELOPE>" +
              "<HEADER>" +
                "<VERSION>1</VERSION>" +
                "<TALLYREQUEST>Export</TALLYREQUEST>" +
                "<TYPE>Data</TYPE>" +
                "<ID>ElvoliaTdsNaturesReport</ID>" +
              "</HEADER>" +
              "<BODY>" +
                "<DESC>" +
                  "<STATICVARIABLES>" +
                    "<SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>" +
                    $"<SVCURRENTCOMPANY>{escapedCompany}</SVCURRENTCOMPANY>" +
                  "</STATICVARIABLES>" +
                  "<TDL>" +
                    "<TDLMESSAGE>" +
                      "<REPORT NAME=\"ElvoliaTdsNaturesReport\">" +
                        "<FORMS>ElvoliaTdsNaturesForm</FORMS>" +
                      "</REPORT>" +
                      "<FORM NAME=\"ElvoliaTdsNaturesForm\">" +
                        "<PARTS>ElvoliaTdsNaturesPart</PARTS>" +
                      "</FORM>" +
                      "<PART NAME=\"ElvoliaTdsNaturesPart\">" +
                        "<LINES>ElvoliaTdsNaturesLine</LINES>" +
                        "<REPEAT>ElvoliaTdsNaturesLine : ElvoliaTdsNaturesCollection</REPEAT>" +
                        "<SCROLLED>Vertical</SCROLLED>" +
                      "</PART>" +
                      "<LINE NAME=\"ElvoliaTdsNaturesLine\">" +
                        "<FIELDS>Fld01</FIELDS>" +
                      "</LINE>" +
                      "<FIELD NAME=\"Fld01\">" +
                        "<SET>$Name</SET>" +
                        "<XMLTAG>NP01</XMLTAG>" +
                      "</FIELD>" +
                      "<COLLECTION NAME=\"ElvoliaTdsNaturesCollection\">" +
                        "<TYPE>TDSRATE</TYPE>" +
                      "</COLLECTION>" +
                    "</TDLMESSAGE>" +
                  "</TDL>" +
                "</DESC>" +
              "</BODY>" +
            "</ENVELOPE>";
    }

    /// <summary>
    /// Twelve fields LD01–LD12 in the order of the SET expressions below. The address list is
    /// flattened by FullList and emptied when absent. ParseLedgerDetailsResponseFlat passes columns
    /// 0–11 positionally to LedgerDetailInfo, so the FIELDS list, the XMLTAG numbers and that
    /// constructor's argument order must stay aligned.
    /// </summary>
    public static string BuildLedgerDetailsExportRequestXml(string companyName)
    {
        string escapedCompany = XmlEscape(companyName);
        return
            "<ENVELOPE>" +
              "<HEADER>" +
                "<VERSION>1</VERSION>" +
                "<TALLYREQUEST>Export</TALLYREQUEST>" +
                "<TYPE>Data</TYPE>" +
                "<ID>ElvoliaLedgerDetailsReport</ID>" +
              "</HEADER>" +
              "<BODY>" +
                "<DESC>" +
                  "<STATICVARIABLES>" +
                    "<SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>" +
                    $"<SVCURRENTCOMPANY>{escapedCompany}</SVCURRENTCOMPANY>" +
                  "</STATICVARIABLES>" +
                  "<TDL>" +
                    "<TDLMESSAGE>" +
                      "<REPORT NAME=\"ElvoliaLedgerDetailsReport\">" +
                        "<FORMS>ElvoliaLedgerDetailsForm</FORMS>" +
                      "</REPORT>" +
                      "<FORM NAME=\"ElvoliaLedgerDetailsForm\">" +
                        "<PARTS>ElvoliaLedgerDetailsPart</PARTS>" +
                      "</FORM>" +
                      "<PART NAME=\"ElvoliaLedgerDetailsPart\">" +
                        "<LINES>ElvoliaLedgerDetailsLine</LINES>" +
                        "<REPEAT>ElvoliaLedgerDetailsLine : ElvoliaLedgerDetailsCollection</REPEAT>" +
                        "<SCROLLED>Vertical</SCROLLED>" +
                      "</PART>" +
                      "<LINE NAME=\"ElvoliaLedgerDetailsLine\">" +
                        "<FIELDS>Fld01,Fld02,Fld03,Fld04,Fld05,Fld06,Fld07,Fld08,Fld09,Fld10,Fld11,Fld12</FIELDS>" +
                      "</LINE>" +
                      "<FIELD NAME=\"Fld01\">" +
                        "<SET>$Name</SET>" +
                        "<XMLTAG>LD01</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld02\">" +
                        "<SET>$OnlyAlias</SET>" +
                        "<XMLTAG>LD02</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld03\">" +
                        "<SET>$MailingName</SET>" +
                        "<XMLTAG>LD03</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld04\">" +
                        "<SET>if $$IsEmpty:$Address then \"\" else $$FullList:Address:$Address</SET>" +
                        "<XMLTAG>LD04</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld05\">" +
                        "<SET>$LedStateName</SET>" +
                        "<XMLTAG>LD05</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld06\">" +
                        "<SET>$CountryName</SET>" +
                        "<XMLTAG>LD06</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld07\">" +
                        "<SET>$PinCode</SET>" +
                        "<XMLTAG>LD07</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld08\">" +
                        "<SET>$IncomeTaxNumber</SET>" +
                        "<XMLTAG>LD08</XMLTAG>" +
                      "</FIELD>" +
                      // When $PartyGSTIN / $GSTRegistrationType are empty, the latest
                      // $LedGSTRegDetails entry is used instead.
                      "<FIELD NAME=\"Fld09\">" +
                        "<SET>if $$IsEmpty:$PartyGSTIN then $LedGSTRegDetails[Last].GSTIN else $PartyGSTIN</SET>" +
                        "<XMLTAG>LD09</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld10\">" +
                        "<SET>if $$IsEmpty:$GSTRegistrationType then $LedGSTRegDetails[Last].GSTRegistrationType else $GSTRegistrationType</SET>" +
                        "<XMLTAG>LD10</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld11\">" +
                        "<SET>$GSTTypeOfSupply</SET>" +
                        "<XMLTAG>LD11</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld12\">" +
                        "<SET>$GSTDutyHead</SET>" +
                        "<XMLTAG>LD12</XMLTAG>" +
                      "</FIELD>" +
                      "<COLLECTION NAME=\"ElvoliaLedgerDetailsCollection\">" +
                        "<TYPE>Ledger</TYPE>" +
                      "</COLLECTION>" +
                    "</TDLMESSAGE>" +
                  "</TDL>" +
                "</DESC>" +
              "</BODY>" +
            "</ENVELOPE>";
    }

    /// <summary>
    /// The dates are escaped and passed to SVFROMDATE/SVTODATE with no format conversion, so
    /// callers must supply them already in the form the server accepts.
    /// </summary>
    public static string BuildVoucherExportRequestXml(string companyName, string dateFrom, string dateTo)
    {
        string escapedCompany = XmlEscape(companyName);
        string escapedFrom = XmlEscape(dateFrom);
        string escapedTo = XmlEscape(dateTo);
        // The outer PART repeats a line per voucher; that line holds no fields but an inner PART
        // repeating per ledger entry, so a voucher with three ledger entries yields three rows of
        // E01–E09. The FETCH list names the voucher properties loaded for the collection.
        // ParseVoucherResponseFlat starts a row at each E01 and drops rows lacking E01 or E07.
        return
            "<ENVELOPE>" +
              "<HEADER>" +
                "<VERSION>1</VERSION>" +
                "<TALLYREQUEST>Export</TALLYREQUEST>" +
                "<TYPE>Data</TYPE>" +
                "<ID>ElvoliaVoucherReport</ID>" +
              "</HEADER>" +
              "<BODY>" +
                "<DESC>" +
                  "<STATICVARIABLES>" +
                    "<SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>" +
                    $"<SVCURRENTCOMPANY>{escapedCompany}</SVCURRENTCOMPANY>" +
                    $"<SVFROMDATE>{escapedFrom}</SVFROMDATE>" +
                    $"<SVTODATE>{escapedTo}</SVTODATE>" +
                  "</STATICVARIABLES>" +
                  "<TDL>" +
                    "<TDLMESSAGE>" +
                      "<REPORT NAME=\"ElvoliaVoucherReport\">" +
                        "<FORMS>ElvoliaVoucherForm</FORMS>" +
                      "</REPORT>" +
                      "<FORM NAME=\"ElvoliaVoucherForm\">" +
                        "<PARTS>ElvoliaVoucherPart</PARTS>" +
                      "</FORM>" +
                      "<PART NAME=\"ElvoliaVoucherPart\">" +
                        "<LINES>ElvoliaVoucherLine</LINES>" +
                        "<REPEAT>ElvoliaVoucherLine : ElvoliaVoucherCollection</REPEAT>" +
                        "<SCROLLED>Vertical</SCROLLED>" +
                      "</PART>" +
                      "<LINE NAME=\"ElvoliaVoucherLine\">" +
                        "<PARTS>ElvoliaEntryPart</PARTS>" +
                      "</LINE>" +
                      // One output row per ledger entry of each voucher.
                      "<PART NAME=\"ElvoliaEntryPart\">" +
                        "<LINES>ElvoliaEntryLine</LINES>" +
                        "<REPEAT>ElvoliaEntryLine : AllLedgerEntries</REPEAT>" +
                        "<SCROLLED>Vertical</SCROLLED>" +
                      "</PART>" +
                      "<LINE NAME=\"ElvoliaEntryLine\">" +
                        "<FIELDS>VEFld01,VEFld02,VEFld03,VEFld04,VEFld05,VEFld06,VEFld07,VEFld08,VEFld09</FIELDS>" +
                      "</LINE>" +
                      "<FIELD NAME=\"VEFld01\">" +
                        "<SET>$MasterId</SET>" +
                        "<XMLTAG>E01</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"VEFld02\">" +
                        "<SET>$Date</SET>" +
                        "<XMLTAG>E02</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"VEFld03\">" +
                        "<SET>$VoucherTypeName</SET>" +
                        "<XMLTAG>E03</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"VEFld04\">" +
                        "<SET>$VoucherNumber</SET>" +
                        "<XMLTAG>E04</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"VEFld05\">" +
                        "<SET>$PartyLedgerName</SET>" +
                        "<XMLTAG>E05</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"VEFld06\">" +
                        "<SET>$Narration</SET>" +
                        "<XMLTAG>E06</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"VEFld07\">" +
                        "<SET>$LedgerName</SET>" +
                        "<XMLTAG>E07</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"VEFld08\">" +
                        "<SET>if $IsDeemedPositive then \"Yes\" else \"No\"</SET>" +
                        "<XMLTAG>E08</XMLTAG>" +
                      "</FIELD>" +
                      // Tally prints negative amounts as "(-)..."; it is rewritten to a plain
                      // "-" so the invariant-culture parse on this side reads the sign.
                      "<FIELD NAME=\"VEFld09\">" +
                        "<SET>$$StringFindAndReplace:$$NumValue:$Amount:\"(-)\":\"-\"</SET>" +
                        "<XMLTAG>E09</XMLTAG>" +
                      "</FIELD>" +
                      "<COLLECTION NAME=\"ElvoliaVoucherCollection\">" +
                        "<TYPE>Voucher</TYPE>" +
                        "<FETCH>Date,VoucherTypeName,VoucherNumber,PartyLedgerName,Narration,MasterId,AllLedgerEntries</FETCH>" +
                      "</COLLECTION>" +
                    "</TDLMESSAGE>" +
                  "</TDL>" +
                "</DESC>" +
              "</BODY>" +
            "</ENVELOPE>";
    }

    /// <summary>
    /// Same layout as the chart-of-accounts report but over $ClosingBalance, negated for debits, so
    /// B03 is negative for debit balances and positive for credit ones. Only SVTODATE is set;
    /// BuildLedgerBalancesAsOnRequestXml adds the start date.
    /// </summary>
    public static string BuildLedgerBalancesExportRequestXml(string companyName, string asOfDate)
    {
        string escapedCompany = XmlEscape(companyName);
        string escapedDate = XmlEscape(asOfDate);
        return
            "<ENVELOPE>" +
              "<HEADER>" +
                "<VERSION>1</VERSION>" +
                "<TALLYREQUEST>Export</TALLYREQUEST>" +
                "<TYPE>Data</TYPE>" +
                "<ID>ElvoliaLedgerBalanceReport</ID>" +
              "</HEADER>" +
              "<BODY>" +
                "<DESC>" +
                  "<STATICVARIABLES>" +
                    "<SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>" +
                    $"<SVCURRENTCOMPANY>{escapedCompany}</SVCURRENTCOMPANY>" +
                    $"<SVTODATE>{escapedDate}</SVTODATE>" +
                  "</STATICVARIABLES>" +
                  "<TDL>" +
                    "<TDLMESSAGE>" +
                      "<REPORT NAME=\"ElvoliaLedgerBalanceReport\">" +
                        "<FORMS>ElvoliaLedgerBalanceForm</FORMS>" +
                      "</REPORT>" +
                      "<FORM NAME=\"ElvoliaLedgerBalanceForm\">" +
                        "<PARTS>ElvoliaLedgerBalancePart</PARTS>" +
                      "</FORM>" +
                      "<PART NAME=\"ElvoliaLedgerBalancePart\">" +
                        "<LINES>ElvoliaLedgerBalanceLine</LINES>" +
                        "<REPEAT>ElvoliaLedgerBalanceLine : ElvoliaLedgerBalanceCollection</REPEAT>" +
                        "<SCROLLED>Vertical</SCROLLED>" +
                      "</PART>" +
                      "<LINE NAME=\"ElvoliaLedgerBalanceLine\">" +
                        "<FIELDS>Fld01,Fld02,Fld03</FIELDS>" +
                      "</LINE>" +
                      "<FIELD NAME=\"Fld01\">" +
                        "<SET>$Name</SET>" +
                        "<XMLTAG>B01</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld02\">" +
                        "<SET>if $$IsEqual:$Parent:$$SysName:Primary then \"\" else $Parent</SET>" +
                        "<XMLTAG>B02</XMLTAG>" +
                      "</FIELD>" +
                      "<FIELD NAME=\"Fld03\">" +
                        "<SET>$$StringFindAndReplace:" +
                          "(if $$IsDebit:$ClosingBalance then -$$NumValue:$ClosingBalance else $$NumValue:$ClosingBalance)" +
                          ":\"(-)\":\"-\"" +
                        "</SET>" +
                        "<XMLTAG>B03</XMLTAG>" +
                      "</FIELD>" +
                      "<COLLECTION NAME=\"ElvoliaLedgerBalanceCollection\">" +
                        "<TYPE>Ledger</TYPE>" +
                      "</COLLECTION>" +
                    "</TDLMESSAGE>" +
                  "</TDL>" +
                "</DESC>" +
              "</BODY>" +
            "</ENVELOPE>";
    }

    public static string BuildLedgerBalancesAsOnRequestXml(string companyName, string fromDate, string asOfDate)
    {
        // Same report as BuildLedgerBalancesExportRequestXml, with SVFROMDATE added
        // ahead of SVTODATE so the balances cover the given range.
        string xml = BuildLedgerBalancesExportRequestXml(companyName, asOfDate);
        // The base envelope contains "<SVTODATE>" once, so the from-date lands right before it.
        // Replace on a string with no match returns it unchanged, so if the base ever wrote that
        // tag differently (with an attribute, say) no from-date would be added.
        return xml.Replace(
            "<SVTODATE>",
            $"<SVFROMDATE>{XmlEscape(fromDate)}</SVFROMDATE><SVTODATE>",
            StringComparison.Ordinal);
    }

    // -------------------------------------------------------------
    // Flat-field response parsers
    // -------------------------------------------------------------

    public static List<GroupInfo> ParseGroupsResponseFlat(string rawText)
    {
        // Always returns a list, never null; empty input or a reply with no G01 tag at all gives
        // an empty one.
        List<GroupInfo> results = new List<GroupInfo>();
        if (string.IsNullOrEmpty(rawText)) return results;
        if (!rawText.Contains("<G01>", StringComparison.Ordinal)) return results;

        // A text pipeline instead of an XML parse, so stray characters can't make it throw. Steps
        // in order: drop ENVELOPE tags and empty FLDBLANK pairs; remove line breaks and turn tabs
        // into spaces so "\n" and "\t" can only be separators; drop whitespace before G tags;
        // erase closing G tags; make each <G01> a row break and every other <Gnn> a column break.
        // Example: "<G01>Cash</G01>
        // <G02>Assets</G02><G01>Bank</G01><G02><FLDBLANK></FLDBLANK></G02>" becomes
        // "\nCash\tAssets\nBank\t".
        string normalized = Regex.Replace(rawText.Replace("<ENVELOPE>", "").Replace("</ENVELOPE>", ""), @"<FLDBLANK>\s*</FLDBLANK>", "", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"[\r\n]+", "");
        normalized = normalized.Replace("\t", " ");
        normalized = Regex.Replace(normalized, @"\s+<G", "<G");
        normalized = Regex.Replace(normalized, @"</G\d+>", "");
        normalized = normalized.Replace("<G01>", "\n");
        normalized = Regex.Replace(normalized, @"<G\d+>", "\t");

        // Each "\n" chunk is one group; chunks that are empty or whitespace are skipped.
        foreach (string line in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            string[] cols = line.Split('\t');
            // Entities are decoded only after splitting, so a decoded "<" can't be taken for a tag
            // by the regex steps above; a row whose name is empty is dropped.
            string name = UnescapeXmlEntities(cols.Length > 0 ? cols[0] : "").Trim();
            if (string.IsNullOrEmpty(name)) continue;

            string parent = cols.Length > 1 ? UnescapeXmlEntities(cols[1]).Trim() : "";
            // An empty parent, whether from FLDBLANK or from the request's Primary-to-empty
            // mapping, is stored as null.
            if (string.IsNullOrEmpty(parent)) parent = null;

            results.Add(new GroupInfo(name, parent));
        }
        return results;
    }

    public static List<StockGroupInfo> ParseStockGroupsResponseFlat(string rawText)
    {
        // Same pipeline as ParseGroupsResponseFlat keyed on SG tags: rows start at SG01, SG02 is
        // the parent and an empty parent becomes null.
        List<StockGroupInfo> results = new List<StockGroupInfo>();
        if (string.IsNullOrEmpty(rawText)) return results;
        if (!rawText.Contains("<SG01>", StringComparison.Ordinal)) return results;

        string normalized = Regex.Replace(rawText.Replace("<ENVELOPE>", "").Replace("</ENVELOPE>", ""), @"<FLDBLANK>\s*</FLDBLANK>", "", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"[\r\n]+", "");
        normalized = normalized.Replace("\t", " ");
        normalized = Regex.Replace(normalized, @"\s+<SG", "<SG");
        normalized = Regex.Replace(normalized, @"</SG\d+>", "");
        normalized = normalized.Replace("<SG01>", "\n");
        normalized = Regex.Replace(normalized, @"<SG\d+>", "\t");

        foreach (string line in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            string[] cols = line.Split('\t');
            string name = UnescapeXmlEntities(cols.Length > 0 ? cols[0] : "").Trim();
            if (string.IsNullOrEmpty(name)) continue;

            string parent = cols.Length > 1 ? UnescapeXmlEntities(cols[1]).Trim() : "";
            if (string.IsNullOrEmpty(parent)) parent = null;

            results.Add(new StockGroupInfo(name, parent));
        }
        return results;
    }

    public static List<VoucherTypeInfo> ParseVoucherTypesResponseFlat(string rawText)
    {
        // Same pipeline keyed on VT tags; VT02 becomes the parent, null when empty.
        List<VoucherTypeInfo> results = new List<VoucherTypeInfo>();
        if (string.IsNullOrEmpty(rawText)) return results;
        if (!rawText.Contains("<VT01>", StringComparison.Ordinal)) return results;

        string normalized = Regex.Replace(rawText.Replace("<ENVELOPE>", "").Replace("</ENVELOPE>", ""), @"<FLDBLANK>\s*</FLDBLANK>", "", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"[\r\n]+", "");
        normalized = normalized.Replace("\t", " ");
        normalized = Regex.Replace(normalized, @"\s+<VT", "<VT");
        normalized = Regex.Replace(normalized, @"</VT\d+>", "");
        normalized = normalized.Replace("<VT01>", "\n");
        normalized = Regex.Replace(normalized, @"<VT\d+>", "\t");

        foreach (string line in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            string[] cols = line.Split('\t');
            string name = UnescapeXmlEntities(cols.Length > 0 ? cols[0] : "").Trim();
            if (string.IsNullOrEmpty(name)) continue;

            string parent = cols.Length > 1 ? UnescapeXmlEntities(cols[1]).Trim() : "";
            if (string.IsNullOrEmpty(parent)) parent = null;

            results.Add(new VoucherTypeInfo(name, parent));
        }
        return results;
    }

    public static List<TdsNatureInfo> ParseTdsNaturesResponseFlat(string rawText)
    {
        // Same pipeline keyed on NP tags; only the first column is used and any further columns in
        // a row are ignored.
        List<TdsNatureInfo> results = new List<TdsNatureInfo>();
        if (string.IsNullOrEmpty(rawText)) return results;
        if (!rawText.Contains("<NP01>", StringComparison.Ordinal)) return results;

        string normalized = Regex.Replace(rawText.Replace("<ENVELOPE>", "").Replace("</ENVELOPE>", ""), @"<FLDBLANK>\s*</FLDBLANK>", "", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"[\r\n]+", "");
        normalized = normalized.Replace("\t", " ");
        normalized = Regex.Replace(normalized, @"\s+<NP", "<NP");
        normalized = Regex.Replace(normalized, @"</NP\d+>", "");
        normalized = normalized.Replace("<NP01>", "\n");
        normalized = Regex.Replace(normalized, @"<NP\d+>", "\t");

        foreach (string line in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            string[] cols = line.Split('\t');
            string name = UnescapeXmlEntities(cols.Length > 0 ? cols[0] : "").Trim();
            if (string.IsNullOrEmpty(name)) continue;

            results.Add(new TdsNatureInfo(name));
        }
        return results;
    }

    public static List<StockItemInfo> ParseStockItemsResponseFlat(string rawText)
    {
        // Same pipeline keyed on SI tags with three columns: a required name, then parent group
        // and base units, each null when empty or missing. Example:
        // "<SI01>Bolt</SI01><SI02>Hardware</SI02><SI03></SI03>" yields ("Bolt", "Hardware", null).
        List<StockItemInfo> results = new List<StockItemInfo>();
        if (string.IsNullOrEmpty(rawText)) return results;
        if (!rawText.Contains("<SI01>", StringComparison.Ordinal)) return results;

        string normalized = Regex.Replace(rawText.Replace("<ENVELOPE>", "").Replace("</ENVELOPE>", ""), @"<FLDBLANK>\s*</FLDBLANK>", "", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"[\r\n]+", "");
        normalized = normalized.Replace("\t", " ");
        normalized = Regex.Replace(normalized, @"\s+<SI", "<SI");
        normalized = Regex.Replace(normalized, @"</SI\d+>", "");
        normalized = normalized.Replace("<SI01>", "\n");
        normalized = Regex.Replace(normalized, @"<SI\d+>", "\t");

        foreach (string line in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            string[] cols = line.Split('\t');
            string name = UnescapeXmlEntities(cols.Length > 0 ? cols[0] : "").Trim();
            if (string.IsNullOrEmpty(name)) continue;

            string group = cols.Length > 1 ? UnescapeXmlEntities(cols[1]).Trim() : "";
            if (string.IsNullOrEmpty(group)) group = null;

            string baseUnits = cols.Length > 2 ? UnescapeXmlEntities(cols[2]).Trim() : "";
            if (string.IsNullOrEmpty(baseUnits)) baseUnits = null;

            results.Add(new StockItemInfo(name, group, baseUnits));
        }
        return results;
    }

    public static List<StockUnitInfo> ParseStockUnitsResponseFlat(string rawText)
    {
        // Same pipeline keyed on SU tags; the symbol is the required first column and the formal
        // name is null when empty.
        List<StockUnitInfo> results = new List<StockUnitInfo>();
        if (string.IsNullOrEmpty(rawText)) return results;
        if (!rawText.Contains("<SU01>", StringComparison.Ordinal)) return results;

        string normalized = Regex.Replace(rawText.Replace("<ENVELOPE>", "").Replace("</ENVELOPE>", ""), @"<FLDBLANK>\s*</FLDBLANK>", "", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"[\r\n]+", "");
        normalized = normalized.Replace("\t", " ");
        normalized = Regex.Replace(normalized, @"\s+<SU", "<SU");
        normalized = Regex.Replace(normalized, @"</SU\d+>", "");
        normalized = normalized.Replace("<SU01>", "\n");
        normalized = Regex.Replace(normalized, @"<SU\d+>", "\t");

        foreach (string line in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            string[] cols = line.Split('\t');
            string symbol = UnescapeXmlEntities(cols.Length > 0 ? cols[0] : "").Trim();
            if (string.IsNullOrEmpty(symbol)) continue;

            string formalName = cols.Length > 1 ? UnescapeXmlEntities(cols[1]).Trim() : "";
            if (string.IsNullOrEmpty(formalName)) formalName = null;

            results.Add(new StockUnitInfo(symbol, formalName));
        }
        return results;
    }

    public static string BuildLedgerStatutoryExportRequestXml(string companyName)
    {
        string escapedCompany = XmlEscape(companyName);
        // Array order is column order: these fifteen expressions become LS01–LS15 through
        // BuildFlatLedgerReport, and reading them with ParseFlatRows under prefix LS and fewer
        // than 15 columns drops the trailing ones.
        string[] setExprs = {
            "$Name",
            "$IsTDSApplicable",
            "$TDSDeducteeType",
            "$IsBillWiseOn",
            "$AffectsStock",
            "$IsGSTApplicable",
            "$TaxType",
            "$TDSRateName",
            "$RateOfTaxCalculation",
            "$TDSCategoryDetails[Last].CategoryName",
            "$GSTDetails[Last].Taxability",
            "$GSTDetails[Last].SrcOfGSTDetails",
            "$HSNDetails[Last].SrcOfHSNDetails",
            "$HSNDetails[Last].HSNCode",
            "$HSNDetails[Last].HSN",
        };
        // The company is passed already escaped because BuildFlatLedgerReport appends it verbatim.
        return BuildFlatLedgerReport(escapedCompany, "ElvoliaLedgerStatutory", "LS", setExprs);
    }

    /// <summary>Separate report from <see cref="BuildLedgerStatutoryExportRequestXml"/> that
    /// reads two GST rate entries of the ledger's latest GST details.</summary>
    public static string BuildLedgerGstRateExportRequestXml(string companyName)
    {
        string escapedCompany = XmlEscape(companyName);
        // Expressions are sent as written; LR02 holds RateDetails[3] and LR03 RateDetails[1], in
        // that order.
        string[] setExprs = {
            "$Name",
            "$GSTDetails[Last].StateWiseDetails[1].RateDetails[3].GSTRate",
            "$GSTDetails[Last].StateWiseDetails[1].RateDetails[1].GSTRate",
        };
        return BuildFlatLedgerReport(escapedCompany, "ElvoliaLedgerGstRate", "LR", setExprs);
    }

    /// <summary>
    /// Assembles the same REPORT/FORM/PART/LINE/FIELD/COLLECTION chain as the hand-written
    /// builders, deriving every name from id. Both escapedCompany and each set expression are
    /// appended unescaped, so they must already be valid XML text. Example: id "X", prefix "LR" and
    /// three expressions give report XReport, fields XFld01–XFld03 and tags LR01–LR03.
    /// </summary>
    private static string BuildFlatLedgerReport(string escapedCompany, string id, string tagPrefix, string[] setExprs)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Data</TYPE>");
        sb.Append("<ID>").Append(id).Append("Report</ID></HEADER><BODY><DESC><STATICVARIABLES>");
        sb.Append("<SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>");
        sb.Append("<SVCURRENTCOMPANY>").Append(escapedCompany).Append("</SVCURRENTCOMPANY></STATICVARIABLES><TDL><TDLMESSAGE>");
        sb.Append("<REPORT NAME=\"").Append(id).Append("Report\"><FORMS>").Append(id).Append("Form</FORMS></REPORT>");
        sb.Append("<FORM NAME=\"").Append(id).Append("Form\"><PARTS>").Append(id).Append("Part</PARTS></FORM>");
        sb.Append("<PART NAME=\"").Append(id).Append("Part\"><LINES>").Append(id).Append("Line</LINES>");
        sb.Append("<REPEAT>").Append(id).Append("Line : ").Append(id).Append("Collection</REPEAT><SCROLLED>Vertical</SCROLLED></PART>");

        List<string> fieldNames = new List<string>();
        for (int i = 0; i < setExprs.Length; i++)
        {
            // The "00" format pads to two digits, so Fld09 is followed by Fld10; past 99 the
            // number simply grows to three digits.
            fieldNames.Add($"{id}Fld{i + 1:00}");
        }
        sb.Append("<LINE NAME=\"").Append(id).Append("Line\"><FIELDS>").Append(string.Join(",", fieldNames)).Append("</FIELDS></LINE>");

        for (int i = 0; i < setExprs.Length; i++)
        {
            // Field i gets setExprs[i] and a tag with the same two-digit number, so tag order
            // equals array order and ParseFlatRows column i holds setExprs[i].
            sb.Append("<FIELD NAME=\"").Append(fieldNames[i]).Append("\"><SET>").Append(setExprs[i]).Append("</SET><XMLTAG>")
              .Append(tagPrefix).Append($"{i + 1:00}").Append("</XMLTAG></FIELD>");
        }

        sb.Append("<COLLECTION NAME=\"").Append(id).Append("Collection\"><TYPE>Ledger</TYPE>");
        sb.Append("</COLLECTION>");
        sb.Append("</TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>");
        return sb.ToString();
    }

    /// <summary>
    /// Generic per-row parser for the flat XMLTAG reports: each
    /// <paramref name="tagPrefix"/>01 tag starts a row, the following tags become its
    /// columns. Missing or empty columns are null; rows without a first column are skipped.
    /// </summary>
    public static List<string[]> ParseFlatRows(string rawText, string tagPrefix, int columns)
    {
        List<string[]> results = new List<string[]>();
        if (string.IsNullOrEmpty(rawText)) return results;

        // The first-column tag both gates the parse and marks where each row starts.
        string firstTag = $"<{tagPrefix}01>";
        if (!rawText.Contains(firstTag, StringComparison.Ordinal)) return results;

        string normalized = Regex.Replace(rawText.Replace("<ENVELOPE>", "").Replace("</ENVELOPE>", ""), @"<FLDBLANK>\s*</FLDBLANK>", "", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"[\r\n]+", "");
        normalized = normalized.Replace("\t", " ");
        // tagPrefix is inserted into the patterns unescaped, so it must not contain regex
        // metacharacters; letter prefixes like "LS" are fine.
        normalized = Regex.Replace(normalized, $@"\s+<{tagPrefix}", $"<{tagPrefix}");
        normalized = Regex.Replace(normalized, $@"</{tagPrefix}\d+>", "");
        normalized = normalized.Replace(firstTag, "\n");
        normalized = Regex.Replace(normalized, $@"<{tagPrefix}\d+>", "\t");

        foreach (string line in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            string[] cols = line.Split('\t');
            // Every row is exactly `columns` long however many tags arrived: extra tags are
            // ignored and missing ones stay null. Example with columns 3 and "\nAcme\t\tYes":
            // values are ("Acme", null, "Yes").
            string[] values = new string[columns];
            for (int i = 0; i < columns; i++)
            {
                if (cols.Length <= i)
                {
                    values[i] = null;
                    continue;
                }
                // Tally's "\u0004" sentinel character is stripped from every column.
                string v = UnescapeXmlEntities(cols[i]).Replace("\u0004", "").Trim();
                values[i] = v.Length > 0 ? v : null;
            }

            // Every returned row therefore has a non-null values[0].
            if (string.IsNullOrEmpty(values[0])) continue;

            results.Add(values);
        }
        return results;
    }

    public static List<LedgerDetailInfo> ParseLedgerDetailsResponseFlat(string rawText)
    {
        // Same pipeline keyed on LD tags; the local At returns a decoded, trimmed column or null,
        // and columns 1–11 go positionally into LedgerDetailInfo.
        List<LedgerDetailInfo> results = new List<LedgerDetailInfo>();
        if (string.IsNullOrEmpty(rawText)) return results;
        if (!rawText.Contains("<LD01>", StringComparison.Ordinal)) return results;

        string normalized = Regex.Replace(rawText.Replace("<ENVELOPE>", "").Replace("</ENVELOPE>", ""), @"<FLDBLANK>\s*</FLDBLANK>", "", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"[\r\n]+", "");
        normalized = normalized.Replace("\t", " ");
        normalized = Regex.Replace(normalized, @"\s+<LD", "<LD");
        normalized = Regex.Replace(normalized, @"</LD\d+>", "");
        normalized = normalized.Replace("<LD01>", "\n");
        normalized = Regex.Replace(normalized, @"<LD\d+>", "\t");

        foreach (string line in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            string[] cols = line.Split('\t');
            // The pattern `is { Length: > 0 } v` tests for non-empty text and captures it in one
            // step, so both "" and a missing column become null.
            string At(int i) => cols.Length > i ? UnescapeXmlEntities(cols[i]).Trim() is { Length: > 0 } v ? v : null : null;
            string name = At(0);
            if (string.IsNullOrEmpty(name)) continue;

            results.Add(new LedgerDetailInfo(
                name,
                At(1),
                At(2),
                At(3),
                At(4),
                At(5),
                At(6),
                At(7),
                At(8),
                At(9),
                At(10),
                At(11)));
        }

        return results;
    }

    /// <summary>
    /// Removes a leading BOM and whitespace, then an XML declaration up to its first "?&gt;", then
    /// whitespace after it. Text without a declaration still comes back with the leading BOM and
    /// whitespace trimmed; a declaration with no "?&gt;" is left in place. Null and empty are
    /// returned as given.
    /// </summary>
    public static string StripXmlDeclaration(string xml)
    {
        if (string.IsNullOrEmpty(xml)) return xml;
        // Only U+FEFF, space, tab, CR and LF are trimmed; any other leading char stops the trim.
        string trimmed = xml.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (trimmed.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
        {
            int declEnd = trimmed.IndexOf("?>", StringComparison.Ordinal);
            if (declEnd >= 0)
            {
                trimmed = trimmed[(declEnd + 2)..].TrimStart('\r', '\n', ' ', '\t');
            }
        }
        return trimmed;
    }

    /// <summary>
    /// Reports whether XDocument.Parse accepts the text, with the exception message in error
    /// otherwise. Any exception counts as not well formed, including the one thrown for null input,
    /// and no repair is tried.
    /// </summary>
    public static bool IsWellFormedXml(string text, out string error)
    {
        try
        {
            XDocument.Parse(text);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Turns a literal "Any" in STATENAME / TDSRATENAME elements into Tally's
    /// "\u0004 Any" sentinel form.
    /// </summary>
    public static string UpgradeTallySentinels(string xml)
    {
        if (string.IsNullOrEmpty(xml)) return xml;

        // Only this exact form, with nothing around Any, is replaced; the inserted text puts
        // U+0004 and a space before Any.
        xml = xml.Replace("<STATENAME>Any</STATENAME>", "<STATENAME>\u0004 Any</STATENAME>", StringComparison.Ordinal);
        xml = xml.Replace("<TDSRATENAME>Any</TDSRATENAME>", "<TDSRATENAME>\u0004 Any</TDSRATENAME>", StringComparison.Ordinal);
        return xml;
    }

    /// <summary>
    /// Tally occasionally emits stray characters into an export response that
    /// SanitizeXml doesn't catch. This parses, and on every XML parse error removes
    /// the one character the error points at and retries, up to 500 times so a
    /// genuinely unparsable response can't loop forever.
    ///
    /// A truncated response can therefore come through as a shortened document that
    /// parses; callers get the number of removed characters to judge that.
    /// </summary>
    public static bool TryParseRobustly(string text, out XDocument document, out string error, out int charsRemoved)
    {
        // Sanitizing first removes whole classes of bad characters in one pass, so the retry loop
        // only handles what remains.
        string current = SanitizeXml(text);
        charsRemoved = 0;

        // Each failed attempt removes exactly one char and reparses the whole text, so cost grows
        // with the number of removals.
        for (int attempt = 0; attempt < 500; attempt++)
        {
            try
            {
                document = XDocument.Parse(current);
                error = null;
                return true;
            }
            catch (XmlException ex)
            {
                // XmlException reports a 1-based line and position, which are turned into an index
                // into current. An index outside the text means the error can't be mapped, and the
                // loop stops with the parser's message.
                int absolute = ApproximateCharIndex(current, ex.LineNumber, ex.LinePosition);
                if (absolute < 0 || absolute >= current.Length)
                {
                    document = null;
                    error = ex.Message;
                    return false;
                }
                current = current.Remove(absolute, count: 1);
                // The removal count goes back through charsRemoved so callers can tell a repaired
                // document from a clean one.
                charsRemoved++;
            }
            catch (Exception ex)
            {
                // Any exception other than XmlException ends the attempt at once, with the text
                // left as it was.
                document = null;
                error = ex.Message;
                return false;
            }
        }

        // Reached only after 500 removals without a successful parse.
        document = null;
        error = "Too many invalid characters in Tally's response to recover from automatically.";
        return false;
    }

    private static int ApproximateCharIndex(string text, int lineNumber, int linePosition)
    {
        int offset = 0;
        for (int line = 1; line < lineNumber; line++)
        {
            int next = text.IndexOf('\n', offset);
            if (next < 0) return -1;
            offset = next + 1;
        }
        // linePosition is 1-based, hence the -1.
        offset += linePosition - 1;

        if (offset >= text.Length)
        {
            // The reported error was at/after EOF - the last character is removed instead;
            // callers peel repeatedly until the parse succeeds.
            return text.Length - 1;
        }
        return offset;
    }

    /// <summary>
    /// Parses the response of <see cref="BuildCoaExportRequestXml"/> into ledgers:
    /// each F01 tag starts a ledger, F02 is its parent (empty for Primary) and F03 its
    /// opening balance, read with the invariant culture.
    /// </summary>
    public static List<LedgerInfo> ParseCoaResponseFlat(string rawText)
    {
        List<LedgerInfo> results = new List<LedgerInfo>();
        if (string.IsNullOrEmpty(rawText)) return results;
        if (!rawText.Contains("<F01>", StringComparison.Ordinal)) return results;

        string normalized = Regex.Replace(rawText.Replace("<ENVELOPE>", "").Replace("</ENVELOPE>", ""), @"<FLDBLANK>\s*</FLDBLANK>", "", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"[\r\n]+", "");
        normalized = normalized.Replace("\t", " ");
        // This whitespace step matches any tag starting with F, not only Fnn, but it only joins
        // text; splitting happens only on <F followed by digits.
        normalized = Regex.Replace(normalized, @"\s+<F", "<F");
        normalized = Regex.Replace(normalized, @"</F\d+>", "");
        normalized = normalized.Replace("<F01>", "\n");
        normalized = Regex.Replace(normalized, @"<F\d+>", "\t");

        foreach (string line in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            string[] cols = line.Split('\t');
            string name = UnescapeXmlEntities(cols.Length > 0 ? cols[0] : "").Trim();
            if (string.IsNullOrEmpty(name)) continue;

            string parent = cols.Length > 1 ? UnescapeXmlEntities(cols[1]).Trim() : "";
            if (string.IsNullOrEmpty(parent)) parent = null;

            // Column 2 is the balance; because the request negates debits, a debit opening of 500
            // arrives as "-500" and is stored as -500.
            string balanceRaw = cols.Length > 2 ? UnescapeXmlEntities(cols[2]).Trim() : "";
            double balance = 0;
            if (!string.IsNullOrEmpty(balanceRaw))
            {
                // On a failed parse balance is set to 0, for example with "12,500.00", since
                // NumberStyles.Float does not allow thousands separators.
                double.TryParse(balanceRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out balance);
            }

            results.Add(new LedgerInfo(name, parent, balance));
        }

        return results;
    }

    public static List<VoucherEntryRow> ParseVoucherResponseFlat(string rawText)
    {
        // Same pipeline on E tags from BuildVoucherExportRequestXml; a row needs both a master id
        // (E01) and a ledger name (E07) or it is dropped.
        List<VoucherEntryRow> results = new List<VoucherEntryRow>();
        if (string.IsNullOrEmpty(rawText)) return results;
        if (!rawText.Contains("<E01>", StringComparison.Ordinal)) return results;

        string normalized = Regex.Replace(rawText.Replace("<ENVELOPE>", "").Replace("</ENVELOPE>", ""), @"<FLDBLANK>\s*</FLDBLANK>", "", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"[\r\n]+", "");
        normalized = normalized.Replace("\t", " ");
        normalized = Regex.Replace(normalized, @"\s+<E", "<E");
        normalized = Regex.Replace(normalized, @"</E\d+>", "");
        normalized = normalized.Replace("<E01>", "\n");
        normalized = Regex.Replace(normalized, @"<E\d+>", "\t");

        foreach (string line in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            string[] cols = line.Split('\t');
            // Col returns "" for missing columns, not null; empty party and narration become null
            // only when the row is built.
            string Col(int i) => cols.Length > i ? UnescapeXmlEntities(cols[i]).Trim() : "";

            string masterId = Col(0);
            // The date stays raw text here; it is not parsed.
            string date = Col(1);
            string voucherTypeName = Col(2);
            string voucherNumber = Col(3);
            string partyLedgerName = Col(4);
            string narration = Col(5);
            string ledgerName = Col(6);
            string isDeemedPositive = Col(7);
            string amountStr = Col(8);

            if (string.IsNullOrEmpty(ledgerName) || string.IsNullOrEmpty(masterId)) continue;

            // The side comes from E08 alone: "Yes" in any case or "1" is debit, anything else,
            // empty included, is credit.
            bool isDebit = string.Equals(isDeemedPositive, "Yes", StringComparison.OrdinalIgnoreCase) || isDeemedPositive == "1";
            double amount = 0;
            if (!string.IsNullOrEmpty(amountStr))
            {
                // The sign is discarded by Math.Abs below, so "-250" and "250" both give 250 and
                // the side is carried only by isDebit.
                double.TryParse(amountStr, NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
            }

            results.Add(new VoucherEntryRow(
                masterId,
                date,
                voucherTypeName,
                voucherNumber,
                string.IsNullOrEmpty(partyLedgerName) ? null : partyLedgerName,
                string.IsNullOrEmpty(narration) ? null : narration,
                ledgerName,
                isDebit,
                Math.Abs(amount)));
        }

        return results;
    }

    /// <summary>
    /// Tries the exact formats in order with the invariant culture, then a general
    /// invariant-culture parse. Order matters: an eight-digit value is read as year-month-day
    /// first, and a slashed value as day/month before the general parse could read it month-first.
    /// Null input fails every attempt and returns false.
    /// </summary>
    public static bool TryParseTallyDate(string rawDate, out DateTime date)
    {
        // The MMM formats expect the invariant culture's English month abbreviations.
        string[] formats =
        {
            "yyyyMMdd",
            "dd-MMM-yyyy",
            "d-MMM-yyyy",
            "dd/MM/yyyy",
            "yyyy-MM-dd",
        };
        foreach (string format in formats)
        {
            if (DateTime.TryParseExact(rawDate, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return true;
            }
        }
        return DateTime.TryParse(rawDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Parses the response of <see cref="BuildLedgerBalancesExportRequestXml"/> into
    /// closing-balance rows. Same flat shape as <see cref="ParseCoaResponseFlat"/>, just
    /// with <c>B01/B02/B03</c> tags instead.
    /// </summary>
    public static List<LedgerBalanceInfo> ParseLedgerBalancesResponseFlat(string rawText)
    {
        List<LedgerBalanceInfo> results = new List<LedgerBalanceInfo>();
        if (string.IsNullOrEmpty(rawText)) return results;
        if (!rawText.Contains("<B01>", StringComparison.Ordinal)) return results;

        string normalized = Regex.Replace(rawText.Replace("<ENVELOPE>", "").Replace("</ENVELOPE>", ""), @"<FLDBLANK>\s*</FLDBLANK>", "", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"[\r\n]+", "");
        normalized = normalized.Replace("\t", " ");
        normalized = Regex.Replace(normalized, @"\s+<B", "<B");
        normalized = Regex.Replace(normalized, @"</B\d+>", "");
        normalized = normalized.Replace("<B01>", "\n");
        normalized = Regex.Replace(normalized, @"<B\d+>", "\t");

        foreach (string line in normalized.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            string[] cols = line.Split('\t');
            string name = UnescapeXmlEntities(cols.Length > 0 ? cols[0] : "").Trim();
            if (string.IsNullOrEmpty(name)) continue;

            string parent = cols.Length > 1 ? UnescapeXmlEntities(cols[1]).Trim() : "";
            if (string.IsNullOrEmpty(parent)) parent = null;

            // Column 2 is the signed closing balance, negative for debits because of the request's
            // negation; a missing or unparsable value leaves 0.
            string closingDrCrRaw = cols.Length > 2 ? UnescapeXmlEntities(cols[2]).Trim() : "";
            double closingDrCr = 0;
            if (!string.IsNullOrEmpty(closingDrCrRaw))
            {
                double.TryParse(closingDrCrRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out closingDrCr);
            }

            results.Add(new LedgerBalanceInfo(name, parent, closingDrCr));
        }

        return results;
    }

    /// <summary>
    /// An independent alternative to <see cref="ParseCoaResponseFlat"/> that reads
    /// Tally's own native <c>&lt;LEDGER NAME=".."&gt;&lt;PARENT&gt;..&lt;OPENINGBALANCE&gt;..</c>
    /// blocks with regular expressions.
    /// </summary>
    public static List<LedgerInfo> ParseCoaResponseNativeLedgerBlocks(string rawText)
    {
        List<LedgerInfo> results = new List<LedgerInfo>();
        if (string.IsNullOrEmpty(rawText)) return results;

        // A lazy Singleline match pairs each opening LEDGER tag with the nearest following
        // </LEDGER>, across line breaks.
        Regex ledgerBlockRegex = new Regex(@"<LEDGER[^>]*>(.*?)</LEDGER>", RegexOptions.Singleline);
        foreach (Match blockMatch in ledgerBlockRegex.Matches(rawText))
        {
            string block = blockMatch.Groups[1].Value;

            // The NAME="..." attribute on the tag is preferred; a nested <NAME> child
            // inside the block is the fallback.
            Match nameTagMatch = Regex.Match(blockMatch.Value, @"NAME=""(.*?)""", RegexOptions.Singleline);
            // The attribute search runs over the whole match, children included, so the first
            // NAME="..." anywhere in the block is taken.
            string name = nameTagMatch.Success ? nameTagMatch.Groups[1].Value : null;
            if (string.IsNullOrEmpty(name))
            {
                Match childNameMatch = Regex.Match(block, @"<NAME>(.*?)</NAME>", RegexOptions.Singleline);
                name = childNameMatch.Success ? childNameMatch.Groups[1].Value : null;
            }
            // Sanitize, decode entities, then trim; parent and balance below go through the same
            // sequence.
            name = UnescapeXmlEntities(SanitizeXml(name ?? "")).Trim();
            if (string.IsNullOrEmpty(name)) continue;

            Match parentMatch = Regex.Match(block, @"<PARENT>(.*?)</PARENT>", RegexOptions.Singleline);
            string parent = parentMatch.Success ? UnescapeXmlEntities(SanitizeXml(parentMatch.Groups[1].Value)).Trim() : null;
            if (string.IsNullOrEmpty(parent)) parent = null;

            Match balanceMatch = Regex.Match(block, @"<OPENINGBALANCE>(.*?)</OPENINGBALANCE>", RegexOptions.Singleline);
            string balanceRaw = balanceMatch.Success ? UnescapeXmlEntities(SanitizeXml(balanceMatch.Groups[1].Value)).Trim() : "";
            double balance = 0;
            if (!string.IsNullOrEmpty(balanceRaw))
            {
                // The balance is parsed as the reply gives it, with no sign change; only the flat
                // report's request negates debits.
                double.TryParse(balanceRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out balance);
            }

            results.Add(new LedgerInfo(name, parent, balance));
        }

        return results;
    }

    /// <summary>
    /// Decodes only the five named entities; numeric references such as &amp;#38; are left as they
    /// are, and null gives "".
    /// </summary>
    private static string UnescapeXmlEntities(string text)
    {
        return (text ?? "")
            .Replace("&amp;", "&")
            .Replace("&lt;", "<")
            .Replace("&gt;", ">")
            .Replace("&quot;", "\"")
            .Replace("&apos;", "'");
    }

    // -------------------------------------------------------------
    // Lookup/validation logic
    // -------------------------------------------------------------

    public static List<string> ParseCompanyNames(string xmlText)
    {
        // Goes through TryParseRobustly, so stray characters are removed instead of failing; a
        // reply that still won't parse yields an empty list rather than an exception.
        XDocument doc;
        string parseError;
        if (!TryParseRobustly(xmlText, out doc, out parseError, out _) || doc is null)
        {
            return new List<string>();
        }
        return ParseCompanyNames(doc);
    }

    /// <summary>
    /// Collects names from every COMPANY element in first-seen order, then moves the active company
    /// to the front, and looks at other elements only when nothing was found.
    /// </summary>
    public static List<string> ParseCompanyNames(XDocument doc)
    {
        List<string> names = new List<string>();
        string? activeCompany = null;

        // Every name form of a company (NAME attribute, NAME child, NAME.LIST/NAME)
        // is a candidate; purely numeric values and duplicates are skipped.
        void Add(string? candidate, bool isActive = false)
        {
            string? trimmed = candidate?.Trim();
            if (string.IsNullOrEmpty(trimmed)) return;
            // A purely numeric value such as "12345" is skipped. The duplicate check is ordinal
            // and case-sensitive, so "Acme" and "ACME" would both stay.
            if (trimmed.All(char.IsDigit)) return;

            if (!names.Contains(trimmed)) names.Add(trimmed);
            // This runs even for a name already in the list; with several active companies, the
            // last one added wins.
            if (isActive) activeCompany = trimmed;
        }

        foreach (XElement company in doc.Descendants("COMPANY"))
        {
            string? activeFlag = company.Element("ISACTIVECOMPANY")?.Value?.Trim();
            // "Yes" in any case or "1" marks the company active; a missing ISACTIVECOMPANY means
            // inactive.
            bool isActive = string.Equals(activeFlag, "Yes", StringComparison.OrdinalIgnoreCase) || activeFlag == "1";

            // Three name forms are tried per company; a company that gives the same name in all
            // three adds it once.
            Add((string?)company.Attribute("NAME"), isActive);
            Add(company.Element("NAME")?.Value, isActive);
            Add(company.Element("NAME.LIST")?.Element("NAME")?.Value, isActive);
        }

        // Example: [A, B, C] with B active becomes [B, A, C]; with a single name nothing moves.
        if (activeCompany is not null && names.Count > 1 && names[0] != activeCompany)
        {
            names.Remove(activeCompany);
            names.Insert(0, activeCompany);
        }

        // Last-ditch: take the first company-name element found elsewhere in the document.
        if (names.Count == 0)
        {
            // SVCURRENTCOMPANY is tried before REMOTECMPNAME, only the first element of each, and
            // the loop stops at the first usable name. Fallback names are never marked active.
            foreach (string label in new[] { "SVCURRENTCOMPANY", "REMOTECMPNAME" })
            {
                XElement? node = doc.Descendants(label).FirstOrDefault();
                if (node is null) continue;
                Add(node.Value);
                if (names.Count > 0) break;
            }
        }

        return names;
    }

    /// <summary>
    /// Parses strictly with XDocument.Parse, so a malformed reply throws XmlException here instead
    /// of being repaired as in ParseCompanyNames(string).
    /// </summary>
    public static List<LedgerInfo> ParseCoaResponse(string xmlText) => ParseCoaResponse(XDocument.Parse(xmlText));

    /// <summary>
    /// The primary parse path: reads each ledger directly off elements carrying
    /// LEDGERNAME/LEDGERPARENT/LEDGERBALANCE children. Falls back to the native
    /// LEDGER shape (NAME attribute or child, PARENT, OPENINGBALANCE) only if that
    /// yields nothing.
    /// </summary>
    public static List<LedgerInfo> ParseCoaResponse(XDocument doc)
    {
        List<LedgerInfo> results = new List<LedgerInfo>();

        // Any element at any depth with a LEDGERNAME child counts as a ledger record, whatever its
        // own tag name.
        List<XElement> declaredLedgers = doc
            .Descendants()
            .Where(e => e.Element("LEDGERNAME") != null)
            .ToList();

        if (declaredLedgers.Count > 0)
        {
            foreach (XElement ledgerElement in declaredLedgers)
            {
                string? name = ledgerElement.Element("LEDGERNAME")?.Value?.Trim();
                if (string.IsNullOrEmpty(name)) continue;

                string? parent = ledgerElement.Element("LEDGERPARENT")?.Value?.Trim();
                if (string.IsNullOrEmpty(parent)) parent = null;

                // A missing LEDGERBALANCE reads as "0", and text the invariant Float parse rejects
                // also leaves 0.
                string? balanceRaw = ledgerElement.Element("LEDGERBALANCE")?.Value?.Trim() ?? "0";
                double balance = 0;
                if (!string.IsNullOrEmpty(balanceRaw))
                {
                    double.TryParse(balanceRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out balance);
                }

                results.Add(new LedgerInfo(name, parent, balance));
            }

            // The LEDGER pass below runs only if this one produced nothing, which includes the
            // case where every record had an empty name.
            if (results.Count > 0) return results;
        }

        foreach (XElement ledger in doc.Descendants("LEDGER"))
        {
            // The NAME attribute wins over a NAME child element.
            string? name = (string?)ledger.Attribute("NAME") ?? ledger.Element("NAME")?.Value;
            name = name?.Trim();
            if (string.IsNullOrEmpty(name)) continue;

            string? parent = ledger.Element("PARENT")?.Value?.Trim();
            if (string.IsNullOrEmpty(parent)) parent = null;

            string? balanceRaw = ledger.Element("OPENINGBALANCE")?.Value?.Trim() ?? "0";
            double balance = 0;
            if (!string.IsNullOrEmpty(balanceRaw))
            {
                double.TryParse(balanceRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out balance);
            }

            results.Add(new LedgerInfo(name, parent, balance));
        }

        return results;
    }

    /// <summary>
    /// Turns an import reply into counts and a message. When the reply can't be parsed even after
    /// repair, only Errors and ErrorDetail are set here, since the import may still have happened
    /// on the server.
    /// </summary>
    public static ImportResult ParseImportResponse(string xmlText)
    {
        ImportResult result = new ImportResult();

        XDocument doc;
        string parseError;
        if (!TryParseRobustly(xmlText, out doc, out parseError, out int charsRemoved) || doc is null)
        {
            result.Errors = 1;
            result.ErrorDetail = $"Tally's response couldn't be read ({parseError}) — the file may still have imported; check Tally directly before resending.";
            return result;
        }

        // ReadCount reads the first element with the tag anywhere in the document; missing or
        // non-integer content counts as 0.
        int ReadCount(string tag)
        {
            XElement? el = doc.Descendants(tag).FirstOrDefault();
            return int.TryParse(el?.Value?.Trim() ?? "", out int v) ? v : 0;
        }

        result.Created = ReadCount("CREATED");
        result.Altered = ReadCount("ALTERED");
        result.Deleted = ReadCount("DELETED");
        result.Ignored = ReadCount("IGNORED");
        result.Errors = ReadCount("ERRORS");
        result.Cancelled = ReadCount("CANCELLED");

        // Empty LINEERROR elements are skipped, and only the first five messages are
        // shown, joined with "; ".
        List<string> rawErrors = doc.Descendants("LINEERROR")
            .Select(e => e.Value?.Trim())
            .Where(s => !string.IsNullOrEmpty(s))
            .Take(5)
            .ToList();

        // Line errors take priority: when any are present, the all-zero message below is not used
        // even if every count is zero.
        if (rawErrors.Count > 0)
        {
            result.ErrorDetail = string.Join("; ", rawErrors);
        }
        // Tally can accept a file and still report zeros everywhere; that is not
        // reported as success.
        else if (result.Created == 0 && result.Altered == 0 && result.Deleted == 0 && result.Errors == 0)
        {
            // The preview is cut from the unrepaired input at 400 chars plus an ellipsis. Ignored
            // and Cancelled are not part of the all-zero test, so a reply with only ignored
            // records still gets this message.
            string preview = xmlText.Length > 400 ? xmlText[..400] + "…" : xmlText;
            result.ErrorDetail = $"Tally accepted the file but reported 0 created/altered with no error — most likely everything in it already exists in Tally exactly as sent, or the target company wasn't exactly the one open in Tally. Raw response: {preview}";
        }

        // The repair note is appended after whichever message was chosen, or stands alone, so a
        // successful reply can carry it too.
        if (charsRemoved > 0)
        {
            result.ErrorDetail = (result.ErrorDetail is null ? "" : result.ErrorDetail + " ")
                + $"({charsRemoved} invalid character(s) in Tally's response were stripped to read it.)";
        }

        return result;
    }

    /// <summary>
    /// A short window of the offending response around where the parse error points,
    /// rather than the whole response dumped into the UI.
    /// </summary>
    public static string ExtractDiagnosticWindow(string text, string? parseError = null)
    {
        try
        {
            // Depends on the "Line N, position M" wording inside the parse error text; without it,
            // the plain cut at the end is used.
            Match match = Regex.Match(parseError ?? "", @"Line (\d+), position (\d+)");
            if (match.Success)
            {
                int line = int.Parse(match.Groups[1].Value);
                string[] lines = text.Split('\n');
                int from = Math.Max(0, line - 3);
                int to = Math.Min(lines.Length, line + 2);
                string window = string.Join("\n", lines[from..to]);
                // The window is capped at 1000 chars, the fallback at 800.
                return window.Length > 1000 ? window[..1000] + "…" : window;
            }
        }
        catch
        {
            // best-effort diagnostic only
        }

        return text.Length > 800 ? text[..800] + "…" : text;
    }

    // -------------------------------------------------------------
    // Tally Day Book voucher export
    // -------------------------------------------------------------

    private static string XmlEscape(string text) => (text ?? "")
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;");

    /// <summary>
    /// Built-in Day Book export (no TDL report, no filters) over the given date range.
    /// </summary>
    public static string BuildDayBookExportRequestXml(string companyName, string dateFrom, string dateTo)
    {
        // The built-in report is requested by name in the HEADER ID, with no TDL section; company
        // and dates are the only variables. The export format is given as a system-name expression
        // rather than the literal text the inline reports use.
        return
            "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Data</TYPE><ID>Day Book</ID></HEADER>"
            + "<BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>"
            + $"<SVCURRENTCOMPANY>{XmlEscape(companyName)}</SVCURRENTCOMPANY>"
            + $"<SVFROMDATE>{XmlEscape(dateFrom)}</SVFROMDATE>"
            + $"<SVTODATE>{XmlEscape(dateTo)}</SVTODATE>"
            + "</STATICVARIABLES></DESC></BODY></ENVELOPE>";
    }

    /// <summary>
    /// A named voucher collection with an explicit fetch list and a filter that keeps
    /// vouchers between SVFROMDATE and SVTODATE.
    /// </summary>
    public static string BuildVoucherCollectionExportRequestXml(string companyName, string dateFrom, string dateTo)
    {
        // TYPE Collection exports the named collection directly instead of a report. The filter
        // formula reads ##SVFromDate and ##SVToDate, the static variables set above, so the range
        // applies only through those two values; its >= and <= are written as entities because the
        // formula sits in element text.
        return
            "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE>"
            + "<ID>ElvoliaVoucherRange</ID></HEADER><BODY><DESC>"
            + "<STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>"
            + $"<SVCURRENTCOMPANY>{XmlEscape(companyName)}</SVCURRENTCOMPANY>"
            + $"<SVFROMDATE TYPE=\"Date\">{XmlEscape(dateFrom)}</SVFROMDATE>"
            + $"<SVTODATE TYPE=\"Date\">{XmlEscape(dateTo)}</SVTODATE></STATICVARIABLES>"
            + "<TDL><TDLMESSAGE>"
            + "<COLLECTION NAME=\"ElvoliaVoucherRange\"><TYPE>Voucher</TYPE>"
            + "<FETCH>Date,VoucherTypeName,VoucherNumber,PartyLedgerName,Narration,MasterId,IsOptional,IsCancelled,AllLedgerEntries,AllInventoryEntries</FETCH>"
            + "<FILTER>ElvoliaVoucherInRange</FILTER></COLLECTION>"
            + "<SYSTEM TYPE=\"Formulae\" NAME=\"ElvoliaVoucherInRange\">$Date &gt;= ##SVFromDate AND $Date &lt;= ##SVToDate</SYSTEM>"
            + "</TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";
    }

    /// <summary>
    /// Reads each VOUCHER block of a Day Book response on its own, so one broken voucher
    /// doesn't lose the rest. Character references to control characters are dropped and
    /// namespace prefixes are flattened ("a:b" becomes "a_b") before parsing. Optional,
    /// cancelled and deleted vouchers are skipped. Accounting allocations of inventory
    /// entries are added to the ledger lines when that makes the voucher balance (or the
    /// ledger lines alone don't).
    /// </summary>
    public static DayBookParse ParseDayBookResponse(string rawText)
    {
        DayBookParse result = new DayBookParse();
        // Empty input yields a result with all counters at 0 and no rows.
        if (string.IsNullOrEmpty(rawText)) return result;

        // Raw control characters go first; numeric character references are checked separately
        // because a reference like &#1; is plain text to SanitizeXml yet still fails the parser.
        string text = SanitizeXml(rawText);
        text = InvalidCharRefRegex.Replace(text, match =>
        {
            string body = match.Groups[1].Value;
            // Hex references are read base 16 after the "x", decimal ones with int.Parse; the
            // regex caps them at 6 hex or 7 decimal digits, so the value fits an int. Example:
            // "&#x1F;" is 31 and removed, "&#10;" is kept.
            int code = body.StartsWith("x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToInt32(body.Substring(1), 16)
                : int.Parse(body);
            // Kept are codes 32 and up plus tab, LF and CR; every other reference is replaced with
            // nothing.
            return code >= 32 || code == 9 || code == 10 || code == 13 ? match.Value : "";
        });
        // Prefixes are flattened so undeclared namespace prefixes can't fail the parse: "<a:b"
        // becomes "<a_b", "</a:b" becomes "</a_b" and " a:b=" becomes " a_b=". The lookups below
        // use unprefixed names, so this only keeps blocks parseable.
        text = NsTagRegex.Replace(text, "<$1$2_");
        text = NsAttrRegex.Replace(text, " $1_$2=");

        // The regex needs whitespace after VOUCHER, so only opening tags with attributes start a
        // block; the lazy match ends at the first </VOUCHER>.
        foreach (Match block in VoucherBlockRegex.Matches(text))
        {
            // Every matched block counts as seen, whether it is later read, skipped or unreadable.
            result.VouchersSeen++;

            XElement voucher;
            try
            {
                // Strict parse first; the repairing parse is paid for only by blocks that fail it.
                voucher = XElement.Parse(block.Value);
            }
            catch (Exception ex)
            {
                // FirstUnreadable keeps the strict parser's message for the first block that also
                // fails repair, plus up to 1500 chars of that block; later failures only bump the
                // counter.
                if (!TryParseRobustly(block.Value, out XDocument repaired, out _, out _) || repaired?.Root is null)
                {
                    result.VouchersUnreadable++;
                    if (result.FirstUnreadable is null)
                    {
                        result.FirstUnreadable = ex.Message + " :: " + (block.Value.Length > 1500 ? block.Value[..1500] : block.Value);
                    }
                    continue;
                }
                voucher = repaired.Root;
            }

            string Head(string tag) => (voucher.Element(tag)?.Value ?? "").Trim();
            bool Yes(string tag) => string.Equals(Head(tag), "Yes", StringComparison.OrdinalIgnoreCase);

            // Only the value "Yes", in any case, marks a voucher optional, cancelled or deleted;
            // such vouchers count as skipped and produce no rows.
            if (Yes("ISOPTIONAL") || Yes("ISCANCELLED") || Yes("ISDELETED"))
            {
                result.VouchersSkipped++;
                continue;
            }

            // The identifier falls back from MASTERID to GUID to the REMOTEID attribute, the first
            // non-empty one winning.
            string masterId = Head("MASTERID");
            if (string.IsNullOrEmpty(masterId)) masterId = Head("GUID");
            if (string.IsNullOrEmpty(masterId)) masterId = (voucher.Attribute("REMOTEID")?.Value ?? "").Trim();

            string date = Head("DATE");
            string voucherTypeName = Head("VOUCHERTYPENAME");
            // The VCHTYPE attribute is used when the VOUCHERTYPENAME child is empty or missing.
            if (string.IsNullOrEmpty(voucherTypeName)) voucherTypeName = (voucher.Attribute("VCHTYPE")?.Value ?? "").Trim();
            string voucherNumber = Head("VOUCHERNUMBER");
            string partyLedgerName = Head("PARTYLEDGERNAME");
            string narration = Head("NARRATION");

            // A voucher with no identifier or no date counts as unreadable but, unlike a parse
            // failure, does not set FirstUnreadable.
            if (string.IsNullOrEmpty(masterId) || string.IsNullOrEmpty(date))
            {
                result.VouchersUnreadable++;
                continue;
            }

            // ALLLEDGERENTRIES.LIST is preferred and LEDGERENTRIES.LIST is read only when the
            // first form is absent, never both, so entries aren't counted twice; the inventory
            // lists follow the same rule.
            List<XElement> ledgerLists = voucher.Elements("ALLLEDGERENTRIES.LIST").ToList();
            if (ledgerLists.Count == 0) ledgerLists = voucher.Elements("LEDGERENTRIES.LIST").ToList();

            List<XElement> inventoryLists = voucher.Elements("ALLINVENTORYENTRIES.LIST").ToList();
            if (inventoryLists.Count == 0) inventoryLists = voucher.Elements("INVENTORYENTRIES.LIST").ToList();

            // Only accounting allocations nested under inventory entries are collected; the
            // inventory entries themselves never become rows.
            List<XElement> allocationLists = inventoryLists
                .SelectMany(inv => inv.Elements("ACCOUNTINGALLOCATIONS.LIST"))
                .ToList();

            List<(string LedgerName, bool IsDebit, double Amount)> ledgerLines = ToLines(ledgerLists);
            List<(string LedgerName, bool IsDebit, double Amount)> combinedLines = ledgerLines.Concat(ToLines(allocationLists)).ToList();

            // No allocations: ledger lines. Otherwise combined lines when they balance or when the
            // ledger lines alone don't; else ledger lines. Example: ledger Dr 118 and Cr 18 plus
            // an allocation Cr 100 balance only combined, so combined is used. Ledger Dr 100 and
            // Cr 100 with an allocation Cr 100: ledger alone balances and combined doesn't, so the
            // allocation is dropped.
            List<(string LedgerName, bool IsDebit, double Amount)> chosen = allocationLists.Count == 0
                ? ledgerLines
                : IsBalanced(combinedLines) || !IsBalanced(ledgerLines) ? combinedLines : ledgerLines;

            // Each row repeats the voucher's header fields with the raw date text; amounts are
            // already non-negative and the side is in isDebit.
            foreach ((string ledgerName, bool isDebit, double amount) in chosen)
            {
                result.Rows.Add(new VoucherEntryRow(
                    masterId,
                    date,
                    voucherTypeName,
                    voucherNumber,
                    string.IsNullOrEmpty(partyLedgerName) ? null : partyLedgerName,
                    string.IsNullOrEmpty(narration) ? null : narration,
                    ledgerName,
                    isDebit,
                    amount));
            }
        }

        return result;
    }

    /// <summary>
    /// Entries without a ledger name are skipped. The side comes from the amount's sign, negative
    /// being debit; only when the amount is zero (within 1e-7) does ISDEEMEDPOSITIVE decide, "Yes"
    /// meaning debit. Example: "-250.00" gives debit 250, and "0" with ISDEEMEDPOSITIVE Yes gives
    /// debit 0.
    /// </summary>
    private static List<(string LedgerName, bool IsDebit, double Amount)> ToLines(IEnumerable<XElement> lists)
    {
        List<(string LedgerName, bool IsDebit, double Amount)> lines = new List<(string LedgerName, bool IsDebit, double Amount)>();
        foreach (XElement entry in lists)
        {
            string ledgerName = (entry.Element("LEDGERNAME")?.Value ?? "").Trim();
            if (string.IsNullOrEmpty(ledgerName)) continue;

            double signedAmount = ParseTallyAmount(entry.Element("AMOUNT")?.Value);
            string deemedPositiveRaw = (entry.Element("ISDEEMEDPOSITIVE")?.Value ?? "").Trim();
            bool isDebit = Math.Abs(signedAmount) > 0.0000001
                ? signedAmount < 0
                : string.Equals(deemedPositiveRaw, "Yes", StringComparison.OrdinalIgnoreCase);

            lines.Add((ledgerName, isDebit, Math.Abs(signedAmount)));
        }
        return lines;
    }

    /// <summary>
    /// Sums each side and treats a difference under 0.005 as balanced; an empty list counts as
    /// balanced, 0 against 0.
    /// </summary>
    private static bool IsBalanced(List<(string LedgerName, bool IsDebit, double Amount)> lines)
    {
        double debits = lines.Where(l => l.IsDebit).Sum(l => l.Amount);
        double credits = lines.Where(l => !l.IsDebit).Sum(l => l.Amount);
        return Math.Abs(debits - credits) < 0.005;
    }

    /// <summary>
    /// Reads a Tally amount: only the text after the last '=' is used, any '-' in it
    /// makes the value negative, and every character other than digits and '.' is
    /// dropped before parsing with the invariant culture.
    /// </summary>
    public static double ParseTallyAmount(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0;

        string s = raw;
        int last = s.LastIndexOf('=');
        // Text after the last '=' is used, so "5 @ 20 = -100" reads as -100.
        if (last >= 0) s = s[(last + 1)..];

        // A '-' anywhere in the remainder makes the value negative, which also covers the "(-)"
        // form: "(-)500" gives -500.
        bool negative = s.Contains('-');
        double magnitude;
        // Stripping everything but digits and dots turns "1,234.50" into "1234.50"; text with two
        // dots or no digits fails to parse and returns 0.
        if (!double.TryParse(Regex.Replace(s, @"[^0-9.]", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out magnitude))
            return 0;

        return negative ? -magnitude : magnitude;
    }

    /// <summary>
    /// Matches decimal or hex numeric character references, which ParseDayBookResponse screens for
    /// disallowed control characters.
    /// </summary>
    private static readonly Regex InvalidCharRefRegex = new Regex(@"&#(x[0-9A-Fa-f]{1,6}|[0-9]{1,7});", RegexOptions.Compiled);
    /// <summary>
    /// Captures an optional "/" and a prefix followed by ":" at the start of a tag name.
    /// </summary>
    private static readonly Regex NsTagRegex = new Regex(@"<(/?)([A-Za-z_][A-Za-z0-9_.-]*):", RegexOptions.Compiled);
    /// <summary>
    /// Matches a prefixed attribute name preceded by whitespace and followed by "="; the
    /// replacement writes a single space in place of that whitespace.
    /// </summary>
    private static readonly Regex NsAttrRegex = new Regex(@"\s([A-Za-z_][A-Za-z0-9_.-]*):([A-Za-z_][A-Za-z0-9_.-]*)=", RegexOptions.Compiled);
    /// <summary>
    /// Compiled once and shared by every call; Singleline lets a voucher span lines.
    /// </summary>
    private static readonly Regex VoucherBlockRegex = new Regex(@"<VOUCHER\s[^>]*>.*?</VOUCHER>", RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Counters and rows from one ParseDayBookResponse call. Vouchers read equal VouchersSeen minus
    /// skipped and unreadable, though a read voucher adds no rows when none of its lines has a
    /// ledger name.
    /// </summary>
    public sealed class DayBookParse
    {
        public int VouchersSeen { get; set; }
        public int VouchersSkipped { get; set; }
        public int VouchersUnreadable { get; set; }
        /// <summary>
        /// Null unless some block failed both the strict and the repairing parse.
        /// </summary>
        public string FirstUnreadable { get; set; }
        public List<VoucherEntryRow> Rows { get; } = new List<VoucherEntryRow>();
    }
}

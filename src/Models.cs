/*
 * Immutable records carry voucher types, stock units, voucher lines, ledger balances and ledger
 * details, and a mutable class counts the outcomes of an import.
 */
namespace GarleRia;

public sealed record StockUnitInfo(string Name, string FormalName);
public sealed record VoucherTypeInfo(string Name, string Parent);
public sealed record TdsNatureInfo(string Name);

/// <summary>
/// Each row holds one ledger line, with the voucher's own fields repeated on it; IsDebit holds the
/// side apart from Amount.
/// </summary>
public sealed record VoucherEntryRow(
    string MasterId,
    string RawDate,
    string VoucherType,
    string VoucherNumber,
    string PartyLedgerName,
    string Narration,
    string LedgerName,
    bool IsDebit,
    double Amount);

public sealed record LedgerBalanceInfo(string Name, string ParentGroup, double ClosingBalance);

public sealed record LedgerDetailInfo(
    string Name,
    string Alias,
    string MailingName,
    string MailingAddress,
    string MailingState,
    string MailingCountry,
    string MailingPincode,
    string Pan,
    string Gstin,
    string RegistrationType,
    string GstTypeOfSupply,
    string GstDutyHead);

/// <summary>
/// Each counter starts at zero, and ErrorDetail stays null until it is set.
/// </summary>
public sealed class ImportResult
{
    public int Created { get; set; }
    public int Altered { get; set; }
    public int Deleted { get; set; }
    public int Ignored { get; set; }
    public int Errors { get; set; }
    public int Cancelled { get; set; }
    public string? ErrorDetail { get; set; }
}

/*
 * Immutable records for ledgers, groups, stock groups and stock items, each naming its parent;
 * ledgers add an opening balance, items a base unit.
 */
namespace GarleRia;

public sealed record LedgerInfo(
    string Name,
    string ParentGroup,
    double OpeningBalance);

public sealed record GroupInfo(
    string Name,
    string Parent);

public sealed record StockGroupInfo(
    string Name,
    string Parent);

public sealed record StockItemInfo(
    string Name,
    string Parent,
    string BaseUnit);

/*
 * Plain data holders for a report export. ReportRecord keeps one source record's values by key.
 * Col describes an output column, OutRow holds one emitted row's cells, and Report bundles the
 * columns, rows, header fields and the ReportConfig they were built from.
 */
namespace GarleRia.Export;

internal sealed class ReportRecord
{
    public readonly Dictionary<string, object?> V = new();
    /// <summary>
    /// A missing key yields an empty string here but null from GetOrNull, so callers pick which
    /// placeholder they want.
    /// </summary>
    public object? Get(string k) => V.TryGetValue(k, out var v) ? v : "";
    public object? GetOrNull(string k) => V.TryGetValue(k, out var v) ? v : null;
    public string Key = "";
    public int I = 0;
    public List<string> PathL = new();
    public string MonthKey = "";
}

public sealed class Col
{
    public string Key = "", Label = "", Kind = "text";
    public bool Sign, Signed, Collapsed, HasSub;
    public string? Toggle, Sub, Band;
}

public sealed class OutRow
{
    public string Kind = "data";
    public Dictionary<string, object?> Cells = new();
}

public sealed class Report
{
    public List<Col> Columns = new();
    public List<OutRow> Rows = new();
    public string Name = "", Company = "", DateFrom = "", DateTo = "";
    public bool EntryMode;
    public int LedgerCount, RecordCount;
    public ReportConfig Config = null!;
}

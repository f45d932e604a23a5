using System.Globalization;
using System.Text.Json;

namespace GarleRia.Export;

/// <summary>
/// One indexed line: its date, amounts and the voucher it belongs to.
/// </summary>
public sealed class Rec
{
    public int I;
    public DateOnly Date;
    public double Debit;
    public double Credit;
    public double Net;     // Debit - Credit
    public string Mid = "";
    public string VType = "";
    public string VNo = "";
    public string Party = "";
    public string Narr = "";
    public string LKey = "";
}

public static class Py
{
    public static int Cmp(string a, string b) => string.CompareOrdinal(a, b);

    /// <summary>Python's datetime.date.fromisoformat.</summary>
    public static bool TryDate(string? s, out DateOnly d) =>
        DateOnly.TryParseExact(s ?? "", [ "yyyy-MM-dd", "yyyy-M-d", "yyyy-MM-d", "yyyy-M-dd" ],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    public static DateOnly D(string s) => DateOnly.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static string Mon(DateOnly d) => d.ToString("MMM yyyy", CultureInfo.InvariantCulture);
    public static string YM(DateOnly d) => d.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>Python's str() for the types store index columns ever hold.</summary>
    public static string Str(object? v) => v switch
    {
        null => "None",
        string s => s,
        DateOnly d => Iso(d),
        double f => Repr(f),
        bool b => b ? "True" : "False",
        _ => v.ToString() ?? ""
    };

    public static string Repr(double x)
    {
        // Whole numbers below 1e16 print with ".0" like Python's repr, e.g. 5 gives "5.0"; larger
        // ones fall to round-trip formatting.
        if (x == Math.Floor(x) && Math.Abs(x) < 1e16)
            return x.ToString("0.0", CultureInfo.InvariantCulture);
        return x.ToString("R", CultureInfo.InvariantCulture);
    }

    public static bool Truthy(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null or JsonValueKind.False => false,
        JsonValueKind.True => true,
        JsonValueKind.Number => e.GetDouble() != 0,
        JsonValueKind.String => (e.GetString() ?? "").Length > 0,
        JsonValueKind.Array => e.GetArrayLength() > 0,
        JsonValueKind.Object => e.EnumerateObject().Any(),
        _ => false
    };

    public static double Num(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number => e.GetDouble(),
        JsonValueKind.String => double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0,
        _ => 0
    };

    /// <summary>Python's str() on a json value.</summary>
    public static string? S(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        JsonValueKind.Number => e.GetRawText(),
        JsonValueKind.True => "True",
        JsonValueKind.False => "False",
        _ => e.GetRawText()
    };

    /// <summary>
    /// A stable sort: equal elements keep their original relative order, as
    /// with Python's list.sort (C#'s List.Sort isn't stable).
    /// </summary>
    public static List<T> StableSort<T>(IList<T> items, Comparison<T> cmp)
    {
        var a = items.ToArray();
        var tmp = new T[a.Length];
        MergeSort(a, tmp, 0, a.Length, cmp);
        return a.ToList();
    }

    // Top-down merge sort; on a tie the left run's element is taken first,
    // which keeps equal elements in their original order.
    private static void MergeSort<T>(T[] a, T[] t, int lo, int hi, Comparison<T> cmp)
    {
        if (hi - lo < 2) return;
        int mid = (lo + hi) / 2;
        MergeSort(a, t, lo, mid, cmp);
        MergeSort(a, t, mid, hi, cmp);
        // If the last left element does not exceed the first right one, both halves are already
        // merged in place and copying is skipped.
        if (cmp(a[mid - 1], a[mid]) <= 0) return; // already in order across the boundary
        int i = lo, j = mid, k = lo;
        while (i < mid && j < hi) t[k++] = cmp(a[j], a[i]) < 0 ? a[j++] : a[i++];
        while (i < mid) t[k++] = a[i++];
        while (j < hi) t[k++] = a[j++];
        Array.Copy(t, lo, a, lo, hi - lo);
    }
}

using System.Numerics;
using System.Text;

namespace GarleRia.Export;

/// <summary>
/// Python's rounding and formatting, carried out on the double's exact
/// value so the tool reproduces the source program's decimals.
/// </summary>
public static class PyNum
{
    /// <summary>|x|·10^digits, rounded to the nearest integer with ties to
    /// even — Python's round-half-to-even, carried out on the double's exact
    /// value.</summary>
    private static BigInteger ScaledRounded(double x, int digits)
    {
        x = Math.Abs(x);                       // callers take the magnitude
        if (x == 0.0) return BigInteger.Zero;
        long bits = BitConverter.DoubleToInt64Bits(x);
        int exp = (int)((bits >> 52) & 0x7ff);
        long mant = bits & ((1L << 52) - 1);
        // Exponent field 0 means a subnormal with no implicit leading bit and the same scale as
        // exponent 1.
        if (exp == 0) exp = 1; else mant |= 1L << 52;   // subnormals
        exp -= 1075;                            // x = mant * 2^exp exactly
        // k/2^-exp is the exact value of |x|·10^digits, so rounding happens on integers with no
        // floating-point error.
        var k = new BigInteger(mant) * BigInteger.Pow(10, digits);  // x*10^digits scaled by 2^-exp
        if (exp >= 0) return k << exp;          // an exact integer already
        var half = BigInteger.One << (-exp);
        var q = BigInteger.DivRem(k, half, out var r);   // truncates toward zero, so r shares k's sign
        var twice = r * 2;
        var cmp = twice.CompareTo(half);
        // A remainder of exactly half rounds to even; e.g. 0.125 is exact, so round(0.125, 2)
        // gives 12, i.e. 0.12, while 2.675 is stored slightly below and gives 267.
        if (cmp > 0 || (cmp == 0 && !q.IsEven)) q += 1;  // k>0 here, so this rounds half to even
        return q;
    }

    /// <summary>Python's round(x, 2).</summary>
    public static double R2(double x)
    {
        if (double.IsNaN(x) || double.IsInfinity(x)) return x;
        // Adding +0.0 turns -0.0 into +0.0; negative inputs keep their sign.
        x += 0.0;                               // -0.0 → +0.0
        var q = ScaledRounded(x, 2);
        // q is exactly representable, so this parses as (correctly rounded)
        // q/100 — the representation a printer then shows as q/100's shortest
        // digits, e.g. "3596.55" rather than 3596.5499999999997.
        var v = double.Parse(q + "E-2", System.Globalization.CultureInfo.InvariantCulture);
        if (x < 0) v = -v;
        // A negative value that rounds to zero keeps Python's negative-zero result.
        if (v == 0.0) return double.IsNegative(x) ? -0.0 : 0.0;   // round(-0.004, 2) is -0.0 in Python
        return v;
    }

    /// <summary>Python's "{:.2f}". Pure digit arithmetic on the value rounded
    /// half to even, so the result never depends on floating-point notation.</summary>
    public static string F2(double x)
    {
        var q = ScaledRounded(x, 2);
        // Padding to three digits guarantees a whole part; e.g. q = 5 gives "005" and "0.05".
        var s = q.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(3, '0');
        var outp = s[..^2] + "." + s[^2..];
        // The sign is read from x itself, so -0.001 prints "-0.00" as Python does.
        return (double.IsNegative(x) ? "-" : "") + outp;
    }

    public static string F2Comma(double x)
    {
        var f = F2(x);
        var neg = f.StartsWith("-");
        var s = neg ? f[1..] : f;
        var parts = s.Split('.');
        var intPart = parts[0];
        var sb = new StringBuilder();
        for (int i = 0; i < intPart.Length; i++)
        {
            // A comma goes before each digit that starts a group of three counted from the right;
            // "1234567" gives "1,234,567".
            if (i > 0 && (intPart.Length - i) % 3 == 0) sb.Append(',');
            sb.Append(intPart[i]);
        }
        return (neg ? "-" : "") + sb + "." + parts[1];
    }

    /// <summary>A Kahan–Neumaier compensated total, folded in the sequence
    /// given, starting from the first value.</summary>
    public static double Sum(IEnumerable<double> xs)
    {
        double s = 0.0, c = 0.0;
        bool first = true;
        foreach (var x in xs)
        {
            // The first value seeds the total directly; adding 0.0 turns -0.0 into +0.0.
            if (first) { s = 0.0 + x; first = false; continue; }
            double t = s + x;
            // The lost low-order part is taken from whichever operand is larger in magnitude,
            // keeping the correction exact.
            c += (Math.Abs(s) >= Math.Abs(x)) ? (s - t + x) : (x - t + s);
            s = t;
        }
        // The correction is skipped when it is zero or not finite, so an overflow or NaN in c
        // never spoils a finite total.
        return (c != 0.0 && double.IsFinite(c)) ? s + c : s;
    }

    /// <summary>{:,} formatting for an integer, independent of the current
    /// culture.</summary>
    public static string IntComma(long n) => n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

    public static string Lower(string? s) => (s ?? "").ToLowerInvariant();
    public static string Strip(string? s) => (s ?? "").Trim();
}

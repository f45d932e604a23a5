/*
 * Creates, reads and deletes one value under the current user's Run key. The value's data is the
 * quoted path of the connector executable, so Windows launches it at logon. IsEnabled only checks
 * that the value exists. RefreshPathIfEnabled compares the value's data with the path from
 * ConnectorPaths and calls SetEnabled(true) to rewrite it when they differ. SetEnabled creates or
 * removes the value. Each method opens its own key handle and closes it in a finally block. The
 * read methods return false off Windows or on any failure, while SetEnabled throws.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GarleRia;

/// <summary>
/// Current-user logon autostart via HKCU\...\Run, through raw advapi32 P/Invoke.
/// </summary>
public static class AutoStart
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "GarleRia";
    /// <summary>
    /// The literal exceeds int.MaxValue, so unchecked wraps it to a negative int. Widening that int
    /// to nint then sign-extends it, which matches the predefined handle value the registry API
    /// expects on 64-bit processes.
    /// </summary>
    private const int HKEY_CURRENT_USER = unchecked((int)0x80000001);
    private const int KEY_READ = 0x20019;
    private const int KEY_WRITE = 0x20006;
    private const int REG_SZ = 1;
    private const int ERROR_SUCCESS = 0;
    private const int ERROR_FILE_NOT_FOUND = 2;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int RegOpenKeyExW(nint hKey, string subKey, int options, int samDesired,
        out nint phkResult);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int RegSetValueExW(nint hKey, string valueName, int reserved, int type,
        string data, int cbData);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueExW(nint hKey, string valueName, nint reserved,
        out int type, StringBuilder data, ref int cbData);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int RegDeleteValueW(nint hKey, string valueName);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegCloseKey(nint hKey);

    /// <summary>Whether Run is currently enabled for this connector.</summary>
    public static bool IsEnabled()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            if (RegOpenKeyExW(HKEY_CURRENT_USER, RunKeyPath, 0, KEY_READ, out var hKey) != ERROR_SUCCESS)
                return false;
            try
            {
                // The size passed in and out is in bytes, and the buffer holds UTF-16 characters,
                // so 1024 characters become 2048 bytes. Only the return code matters here, and
                // both the type and the data read are discarded.
                var buf = new StringBuilder(1024);
                var bufSize = buf.Capacity * 2;
                var rc = RegQueryValueExW(hKey, ValueName, nint.Zero, out _, buf, ref bufSize);
                return rc == ERROR_SUCCESS;
            }
            finally
            {
                RegCloseKey(hKey);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Refresh the autostart path if it exists but doesn't reflect the current publish folder.</summary>
    public static bool RefreshPathIfEnabled()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            string? current = null;
            if (RegOpenKeyExW(HKEY_CURRENT_USER, RunKeyPath, 0, KEY_READ, out var hKey) != ERROR_SUCCESS)
                return false;
            try
            {
                // 2048 characters give a byte size of 4096 for the query below.
                var buf = new StringBuilder(2048);
                var bufSize = buf.Capacity * 2;
                var rc = RegQueryValueExW(hKey, ValueName, nint.Zero, out _, buf, ref bufSize);
                if (rc != ERROR_SUCCESS)
                    return false;
                current = buf.ToString();
            }
            finally
            {
                RegCloseKey(hKey);
            }

            // This is the same quoted form that SetEnabled writes, with quotes so a path
            // containing spaces stays one command-line token. The comparison trims whitespace and
            // ignores case, so "C:\App\GarleRia.exe" stored in any casing counts as current.
            var expected = "\"" + ConnectorPaths.GetExecutablePath() + "\"";
            if (!string.Equals((current ?? "").Trim(), expected, StringComparison.OrdinalIgnoreCase))
            {
                // Any exception from SetEnabled is caught below and reported as false, so true
                // means the value really was rewritten.
                SetEnabled(true);
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Auto-start is only supported on Windows.");

        // The key is opened with write access only. A missing Run key surfaces as an exception
        // rather than being created.
        var openRc = RegOpenKeyExW(HKEY_CURRENT_USER, RunKeyPath, 0, KEY_WRITE, out var hKey);
        if (openRc != ERROR_SUCCESS)
            throw new InvalidOperationException($"Couldn't open the registry Run key (error {openRc}).");
        try
        {
            if (enabled)
            {
                // The byte count passed below includes the terminating null. For example, a
                // 10-character path plus two quotes is 12 characters, so (12 + 1) * 2 = 26 bytes.
                var value = "\"" + ConnectorPaths.GetExecutablePath() + "\"";
                var setRc = RegSetValueExW(hKey, ValueName, 0, REG_SZ, value,
                    (value.Length + 1) * 2);
                if (setRc != ERROR_SUCCESS)
                    throw new InvalidOperationException($"Couldn't write the registry value (error {setRc}).");
            }
            else
            {
                var delRc = RegDeleteValueW(hKey, ValueName);
                // A value that is already absent is not treated as an error, so disabling twice
                // succeeds.
                if (delRc != ERROR_SUCCESS && delRc != ERROR_FILE_NOT_FOUND)
                    throw new InvalidOperationException($"Couldn't remove the registry value (error {delRc}).");
            }
        }
        finally
        {
            RegCloseKey(hKey);
        }
    }
}

/*
 * Encrypts and decrypts byte arrays with the Windows data protection API for the current user,
 * with no extra entropy and no prompts. Protect and Unprotect check the platform, then both pass
 * into RunBlob. RunBlob copies the input into unmanaged memory, calls the native function chosen
 * by its flag, and copies the result back into a managed array.
 */
using System.Runtime.InteropServices;

namespace GarleRia;

/// <summary>
/// Wrapper around Windows DPAPI (crypt32.dll CryptProtectData/CryptUnprotectData). Per-user scope:
/// only the same user account on the same machine can decrypt what it encrypts.
/// </summary>
public static class DataProtection
{
    public static bool IsSupported => OperatingSystem.IsWindows();

    public static byte[] Protect(byte[] plaintext)
    {
        if (!IsSupported)
            throw new PlatformNotSupportedException("DPAPI is only supported on Windows.");
        return RunBlob(plaintext, encrypt: true);
    }

    public static byte[] Unprotect(byte[] ciphertext)
    {
        if (!IsSupported)
            throw new PlatformNotSupportedException("DPAPI is only supported on Windows.");
        return RunBlob(ciphertext, encrypt: false);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn,
        string? szDataDescr,
        nint pOptionalEntropy,
        nint pvReserved,
        nint pPromptStruct,
        int dwFlags,
        out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn,
        nint ppszDataDescr,
        nint pOptionalEntropy,
        nint pvReserved,
        nint pPromptStruct,
        int dwFlags,
        out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    /// <summary>
    /// This flag makes the native call fail instead of showing any dialog.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// The two buffers here have different owners. The input buffer comes from AllocHGlobal and is
    /// freed with FreeHGlobal. The output buffer is allocated by the native API and must be
    /// released with LocalFree. Both are freed in the finally block, even when the call fails and
    /// an exception is thrown.
    /// </summary>
    private static byte[] RunBlob(byte[] input, bool encrypt)
    {
        var inBlob = new DATA_BLOB
        {
            cbData = input.Length,
            // Always own a real buffer, even for zero-byte inputs.
            pbData = Marshal.AllocHGlobal(Math.Max(input.Length, 1))
        };
        // The blob starts zeroed, so if the native call fails without filling it, the pointer
        // check in the finally block skips LocalFree.
        var outBlob = new DATA_BLOB();
        try
        {
            if (input.Length > 0)
                Marshal.Copy(input, 0, inBlob.pbData, input.Length);

            bool ok = encrypt
                ? CryptProtectData(ref inBlob, null, nint.Zero, nint.Zero, nint.Zero,
                    CRYPTPROTECT_UI_FORBIDDEN, out outBlob)
                : CryptUnprotectData(ref inBlob, nint.Zero, nint.Zero, nint.Zero, nint.Zero,
                    CRYPTPROTECT_UI_FORBIDDEN, out outBlob);

            if (!ok)
            {
                // This error code is meaningful only because the imports declare SetLastError =
                // true, which makes the runtime capture it right after the call.
                var err = Marshal.GetLastWin32Error();
                throw new InvalidOperationException(
                    $"DPAPI {(encrypt ? "protect" : "unprotect")} failed (Win32 error {err}).");
            }

            // An empty result yields a zero-length array without reading through the native
            // pointer.
            var result = new byte[outBlob.cbData];
            if (outBlob.cbData > 0)
                Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(inBlob.pbData);
            if (outBlob.pbData != nint.Zero)
                LocalFree(outBlob.pbData);
        }
    }
}

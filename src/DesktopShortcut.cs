/*
 * Writes a shell shortcut to the connector executable into the current user's desktop folder,
 * using the Shell's link object through COM interop. Create builds the link through the
 * IShellLinkW declaration below, setting target, working directory, description and icon. It then
 * saves the link to disk through the same object's IPersistFile interface. Exists only checks for
 * a file at the path GetShortcutPath builds, and returns false off Windows or on any exception.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace GarleRia;

/// <summary>
/// Creates a ".lnk" shortcut on the current user's Desktop via the Shell API — avoids depending
/// on WSH/PowerShell.
/// </summary>
public static class DesktopShortcut
{
    private const string ShortcutFileName = "GarleRia.lnk";

    public static string GetShortcutPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutFileName);

    public static bool Exists()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            return File.Exists(GetShortcutPath());
        }
        catch
        {
            return false;
        }
    }

    public static void Create()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Desktop shortcuts are only supported on Windows.");

        var exePath = ConnectorPaths.GetExecutablePath();
        // This check comes first, so the link is never written pointing at an executable that is
        // not there.
        if (!File.Exists(exePath))
            throw new InvalidOperationException("Couldn't find this connector's own .exe to link to.");

        // Constructing the ComImport class creates the COM object. This cast and the IPersistFile
        // cast below query that object for interfaces through COM rather than ordinary .NET type
        // checks.
        IShellLinkW link = (IShellLinkW)new ShellLink();
        link.SetPath(exePath);
        var workingDir = Path.GetDirectoryName(exePath);
        // GetDirectoryName can return null or empty, for example for a root path. In that case the
        // working directory is left unset.
        if (!string.IsNullOrEmpty(workingDir))
            link.SetWorkingDirectory(workingDir);
        link.SetDescription("GarleRia");
        // Index 0 selects the first icon embedded in the executable itself.
        link.SetIconLocation(exePath, 0);

        IPersistFile persist = (IPersistFile)link;
        // Passing false makes this a copy-style save. The file is written, but the object does not
        // adopt it as its current file.
        persist.Save(GetShortcutPath(), false);
    }
}

/// <summary>
/// The Shell's IShellLinkW interface. COM calls go by vtable slot, so every method is declared in
/// the interface's order up to SetPath, the last one used.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("000214F9-0000-0000-C000-000000000046")]
internal interface IShellLinkW
{
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, nint pfd, uint fFlags);
    void GetIDList(out nint ppidl);
    void SetIDList(nint pidl);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
    void GetHotkey(out short pwHotkey);
    void SetHotkey(short wHotkey);
    void GetShowCmd(out int piShowCmd);
    void SetShowCmd(int iShowCmd);
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
    void Resolve(nint hwnd, uint fFlags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
}

/// <summary>The Shell's ShellLink coclass, created through COM and used as <see cref="IShellLinkW"/>.</summary>
[ComImport]
[Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLink
{
}

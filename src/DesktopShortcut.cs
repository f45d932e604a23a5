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
        // Checked up front so a missing exe gives a readable message rather than a shortcut to
        // nothing.
        if (!File.Exists(exePath))
            throw new InvalidOperationException("Couldn't find this connector's own .exe to link to.");

        IShellLinkW link = (IShellLinkW)new ShellLink();
        link.SetPath(exePath);
        // The working directory is set to the exe's folder so relative files resolve the same as
        // when started directly.
        var workingDir = Path.GetDirectoryName(exePath);
        if (!string.IsNullOrEmpty(workingDir))
            link.SetWorkingDirectory(workingDir);
        link.SetDescription("GarleRia");
        link.SetIconLocation(exePath, 0);

        IPersistFile persist = (IPersistFile)link;
        // The shortcut is saved through the link's IPersistFile view; an existing file of the same
        // name is overwritten.
        persist.Save(GetShortcutPath(), false);
    }
}

using System.Reflection;

namespace GarleRia;

/// <summary>
/// The connector's own executable path, for the in-app "Auto-start on logon" toggle and the
/// "Create a desktop shortcut" button. Self single-file publish names the bundle after the
/// project's AssemblyName, which matches the project name here.
/// </summary>
public static class ConnectorPaths
{
    public static string GetExecutablePath()
    {
        // The fallback name is used only when the assembly reports no name.
        var exe = (Assembly.GetExecutingAssembly().GetName().Name ?? "GarleRia") + ".exe";
        var appBase = Path.Combine(AppContext.BaseDirectory, exe);
        // Preferred over ProcessPath so the bundle in the app folder is used even when a host
        // process launched us.
        if (File.Exists(appBase))
            return appBase;
        return Environment.ProcessPath ?? appBase;
    }
}

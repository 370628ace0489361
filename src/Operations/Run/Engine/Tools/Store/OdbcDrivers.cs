using System.Diagnostics;
using Microsoft.Win32;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// The ODBC drivers installed on this machine, by the names a connection string's <c>Driver={…}</c> takes: from the
/// registry on Windows, from unixODBC's <c>odbcinst -q -d</c> elsewhere. Empty when none can be found out.
/// </summary>
public static class OdbcDrivers
{
    public static IReadOnlyList<string> Installed()
    {
        try
        {
            return OperatingSystem.IsWindows() ? FromRegistry() : FromOdbcinst();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException
                                       or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return [];
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IReadOnlyList<string> FromRegistry()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers");
        return key is null ? [] : [.. key.GetValueNames().Order(StringComparer.OrdinalIgnoreCase)];
    }

    // odbcinst prints one "[name]" line per driver section.
    private static IReadOnlyList<string> FromOdbcinst()
    {
        var start = new ProcessStartInfo(ExecutablePath.Resolve("odbcinst"), "-q -d")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return
        [
            .. output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.StartsWith('[') && line.EndsWith(']'))
                .Select(line => line[1..^1]),
        ];
    }
}

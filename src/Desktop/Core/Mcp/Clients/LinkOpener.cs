using System.Diagnostics;

namespace BridaVan.Desktop.Core.Mcp.Clients;

/// <summary>Opens a link with the platform's handler for it (a browser, or the app a custom scheme belongs to).</summary>
public static class LinkOpener
{
    public static void Open(string link)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(link) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "/usr/bin/open" : "xdg-open") { UseShellExecute = false, ArgumentList = { link } };
        using var process = Process.Start(start);
    }
}

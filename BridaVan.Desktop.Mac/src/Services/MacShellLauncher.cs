using BridaVan.TestCenter.Services;
using System.Diagnostics;

namespace BridaVan.Desktop.Mac.Services;

/// <summary>
/// Open-with-default-app via the <c>open</c> utility, which takes the path as a
/// plain argument and so needs no shell quoting (unlike <c>osascript</c>).
/// </summary>
public sealed class MacShellLauncher : IShellLauncher
{
    public void OpenWithDefaultApp(string fullPath)
    {
        // No shell is used, so a path with spaces or quotes needs no escaping.
        Process.Start(new ProcessStartInfo("/usr/bin/open")
        {
            UseShellExecute = false,
            ArgumentList = { fullPath }
        });
    }
}

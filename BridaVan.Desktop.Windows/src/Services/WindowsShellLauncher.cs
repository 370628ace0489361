using System.Diagnostics;
using BridaVan.TestCenter.Services;

namespace BridaVan.Desktop.Windows.Services;

/// <summary>
/// Open-with-default-app through the Windows shell (Explorer's file associations).
/// </summary>
public sealed class WindowsShellLauncher : IShellLauncher
{
    public void OpenWithDefaultApp(string fullPath)
    {
        // UseShellExecute hands the path to the shell, which opens a folder in Explorer and a file
        // in its associated app.
        Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true })?.Dispose();
    }
}

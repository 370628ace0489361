using System.Diagnostics;

namespace BridaVan.Desktop.Mac.Auth;

/// <summary>
/// Raises the app again after a sign-in or sign-out that went through the system browser.
/// </summary>
internal static class MacWindowHelper
{
    /// <summary>
    /// Asks System Events to make this process frontmost. Off macOS, and when osascript is absent,
    /// nothing happens: the window stays where it is.
    /// </summary>
    public static void BringToFront()
    {
        if (!OperatingSystem.IsMacOS())
            return;

        var startInfo = new ProcessStartInfo("/usr/bin/osascript") { UseShellExecute = false };
        startInfo.ArgumentList.Add("-e");
        startInfo.ArgumentList.Add(
            "tell application \"System Events\" to set frontmost of "
                + $"(first process whose unix id is {Environment.ProcessId}) to true"
        );
        try
        {
            Process.Start(startInfo)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No osascript: the window is raised by the user instead.
        }
    }
}

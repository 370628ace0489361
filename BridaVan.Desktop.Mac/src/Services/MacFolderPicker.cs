using BridaVan.Desktop.Core.Pickers;
using BridaVan.TestCenter.Services;
using System.Diagnostics;

namespace BridaVan.Desktop.Mac.Services;

/// <summary>
/// Folder picker that uses the native macOS open panel via osascript.
/// </summary>
public sealed class MacFolderPicker : IFolderPicker
{
    public async Task<string?> PickFolderAsync(string? title = null, string? initialDirectory = null, CancellationToken cancellationToken = default)
    {
        // Backslashes are escaped before quotes so the AppleScript string literal stays closed,
        // for example a"b becomes a\"b.
        var choosePrompt = (title ?? "Open folder").Replace("\\", "\\\\").Replace("\"", "\\\"");
        var defaultLocation = string.Empty;
        // Null means no usable start folder, and the panel uses its own default.
        var initialPath = MacPanelLocation.For(initialDirectory, Home);
        if (initialPath is not null)
        {
            var escaped = initialPath.Replace("\\", "\\\\").Replace("\"", "\\\"");
            defaultLocation = $" default location (POSIX file \"{escaped}\")";
        }

        var script = $"POSIX path of (choose folder with prompt \"{choosePrompt}\"{defaultLocation})";

        var psi = new ProcessStartInfo("/usr/bin/osascript")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        psi.ArgumentList.Add("-e");
        psi.ArgumentList.Add(script);

        using var proc = Process.Start(psi);
        if (proc is null)
        {
            return null;
        }

        // Stdout is read to the end before waiting for exit, so a full pipe cannot stall the
        // child.
        var stdout = await proc.StandardOutput.ReadToEndAsync(cancellationToken);
        await proc.WaitForExitAsync(cancellationToken);

        // A non-zero exit covers the user pressing Cancel as well as script errors; both return
        // null.
        if (proc.ExitCode != 0)
        {
            return null;
        }

        var trimmed = stdout.Trim();
        // osascript ends its output with a newline; the folder path also ends in a slash.
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
}

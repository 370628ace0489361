using BridaVan.Desktop.Core.Pickers;
using BridaVan.TestCenter.Services;
using System.Diagnostics;
namespace BridaVan.Desktop.Mac.Services;

/// <summary>
/// Save-file picker for the Mac app (osascript / save panel); sibling of
/// <see cref="MacOpenFilePicker"/>. The extension is appended when the user omits it.
/// </summary>
public sealed class MacSaveFilePicker : ISaveFilePicker
{
    public bool SupportsDialog => true;

    public async Task<string?> PickSaveFileAsync(string suggestedName, string filterLabel, string? initialDirectory = null, CancellationToken cancellationToken = default)
    {
        // Every value inserted into the script is escaped; an unescaped quote would end the string
        // literal.
        var fileName = Escape(suggestedName);
        var prompt = Escape($"Save {filterLabel}");
        var defaultLocation = string.Empty;
        if (MacPanelLocation.For(initialDirectory, Home) is { } initialPath)
        {
            defaultLocation = $" default location (POSIX file \"{Escape(initialPath)}\")";
        }

        var script = $"POSIX path of (choose file name with prompt \"{prompt}\" default name \"{fileName}\"{defaultLocation})";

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

        var stdout = await proc.StandardOutput.ReadToEndAsync(cancellationToken);
        await proc.WaitForExitAsync(cancellationToken);

        if (proc.ExitCode != 0)
        {
            // The save panel asks about overwriting itself; this code only builds the path.
            return null; // cancelled
        }

        var chosen = stdout.Trim();
        if (chosen.Length == 0)
        {
            return null;
        }

        // If suggestedName has no extension this is empty and the chosen path is returned
        // unchanged, for example report.csv plus a typed name of out gives out.csv.
        var extension = Path.GetExtension(suggestedName);
        return chosen.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? chosen : chosen + extension;
    }

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");
}

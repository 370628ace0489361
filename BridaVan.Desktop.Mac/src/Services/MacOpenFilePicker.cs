using BridaVan.Desktop.Core.Pickers;
using BridaVan.TestCenter.Services;
using System.Diagnostics;

namespace BridaVan.Desktop.Mac.Services;

/// <summary>
/// Single-file picker for the Mac app. It shells out to osascript, which shows the
/// native open panel, restricted to the filter's <c>UniformTypeIdentifier</c>
/// (a UTI such as <c>public.json</c>).
/// </summary>
public sealed class MacOpenFilePicker : IOpenFilePicker
{
    public bool SupportsDialog => true;

    public async Task<string?> PickFileAsync(FileTypeFilter filter, string? initialDirectory = null, CancellationToken cancellationToken = default)
    {
        // Label and type identifier are escaped too, since both end up inside AppliScript string
        // literals.
        var choosePrompt = Escape($"Choose a {filter.Label}");
        var defaultLocation = string.Empty;
        var initialPath = MacPanelLocation.For(initialDirectory, Home);
        if (initialPath is not null)
        {
            defaultLocation = $" default location (POSIX file \"{Escape(initialPath)}\")";
        }

        var script =
            $"POSIX path of (choose file with prompt \"{choosePrompt}\" " +
            $"of type {{\"{Escape(filter.UniformTypeIdentifier)}\"}}{defaultLocation})";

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
            return null;
        }

        var trimmed = stdout.Trim();
        // An empty or whitespace-only output is treated like a cancel.
        return trimmed.Length == 0 ? null : trimmed;
    }

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");
}

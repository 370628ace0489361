namespace BridaVan.Desktop.Core.Pickers;

/// <summary>
/// Where a macOS folder picker should start: on the remembered folder, so a second trip never
/// reopens on a default location. Pure, so the rule is testable beside the panel itself.
/// </summary>
public static class MacPanelLocation
{
    private const string Volumes = "/Volumes";

    /// <summary>
    /// Folders under the home directory that macOS protects with a consent dialog (TCC).
    /// A remembered folder inside one of these would raise the file-access pop-up when the
    /// panel opens there, so the panel starts at its normal place for them.
    /// </summary>
    private static readonly string[] GuardedInHome =
    [
        "Documents",
        "Desktop",
        "Downloads",
        Path.Combine("Library", "Mobile Documents"),
    ];

    /// <summary>
    /// The exact folder to open the panel in, or <see langword="null"/> to let the panel keep its
    /// normal place: no folder remembered, a folder under <c>/Volumes</c> (ejectable media), a
    /// consent-guarded folder, or one that no longer exists. Nothing is created.
    /// </summary>
    public static string? For(string? folder, string home, Func<string, bool>? exists = null)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        // Normalized and trimmed so "/Users/a/Documents/" and "/Users/a/Documents" compare alike.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (IsGuarded(path, Path.TrimEndingDirectorySeparator(Path.GetFullPath(home))))
        {
            return null;
        }

        // Checked at open, not at capture: the remembered folder can vanish between (unplugged
        // volume, deleted project) and pointing the panel at it would fail silently.
        if (!(exists ?? Directory.Exists)(path))
        {
            return null;
        }

        return path;
    }

    private static bool IsGuarded(string folder, string home) =>
        IsAtOrUnder(folder, Volumes) ||
        GuardedInHome.Any(guarded => IsAtOrUnder(folder, Path.Combine(home, guarded)));

    private static bool IsAtOrUnder(string folder, string root) =>
        folder.Equals(root, StringComparison.OrdinalIgnoreCase) ||
        folder.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}

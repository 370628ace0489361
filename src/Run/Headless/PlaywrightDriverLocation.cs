namespace BridaVan.Run.Headless;

/// <summary>
/// Playwright's driver may ship with the bundled app, under <c>Resources</c> one directory above
/// the executable: when it does, Playwright's driver search is pointed there.
/// </summary>
internal static class PlaywrightDriverLocation
{
    internal const string SearchPathVariable = "PLAYWRIGHT_DRIVER_SEARCH_PATH";

    /// <summary>
    /// Writing the variable back even when unchanged is harmless: Locate returns the existing value
    /// whenever it finds nothing better.
    /// </summary>
    internal static void UseAppDriverWhenBundled() =>
        Environment.SetEnvironmentVariable(SearchPathVariable,
            Locate(AppContext.BaseDirectory, Environment.GetEnvironmentVariable(SearchPathVariable)));

    /// <summary>
    /// <paramref name="existing"/> when it gives a location or a driver ships next to
    /// <paramref name="baseDirectory"/>; otherwise the <c>Resources</c> directory one above it,
    /// or that directory itself, whichever ships one first — <paramref name="existing"/> when none does.
    /// </summary>
    internal static string? Locate(string baseDirectory, string? existing)
    {
        // A search path set by the shell always wins, even when it points nowhere useful; the
        // bundled driver only fills an empty one.
        if (!string.IsNullOrEmpty(existing) || HasDriver(baseDirectory))
            return existing;
        // Trimming the trailing separator first matters: GetDirectoryName of "app/bin/" would
        // return "app/bin" itself rather than "app".
        var above = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(baseDirectory));
        // A base directory at the filesystem root has no parent, so the existing value passes
        // through unchanged.
        return above is null
            ? existing
            : new[] { Path.Combine(above, "Resources"), above }.FirstOrDefault(HasDriver) ?? existing;
    }

    /// <summary>
    /// Only the presence of the ".playwright/package" directory is checked, not its contents.
    /// </summary>
    private static bool HasDriver(string directory) =>
        Directory.Exists(Path.Combine(directory, ".playwright", "package"));
}

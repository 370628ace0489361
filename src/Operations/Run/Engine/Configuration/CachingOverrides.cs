namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// The <c>--cache</c>, <c>--cache-dir</c> and repeatable <c>--cache-config</c>
/// arguments of a run command. An argument that is not given leaves the
/// project's settings as they are.
/// </summary>
public sealed record CachingOverrides(
    bool? Enabled = null,
    string? CacheDir = null,
    IReadOnlyList<KeyValuePair<string, string>>? Settings = null)
{
    /// <summary>
    /// Passing None reproduces the project's own settings unchanged.
    /// </summary>
    public static CachingOverrides None { get; } = new();

    /// <summary>The effective caching (null when caching is off): the project's
    /// <see cref="CachingConfig"/>, the <see cref="Settings"/> laid over it, and
    /// <see cref="Enabled"/> - the command's --cache - over all of that.</summary>
    public global::BridaVan.Caching.CachingOptions? Resolve(string projectRoot)
    {
        // Overrides only ever apply to the loaded copy and are never saved back to the project
        // file.
        var config = CachingConfig.Load(projectRoot);
        // Entries apply in order, so a repeated name takes its last valid value; an invalid entry
        // is silently skipped.
        foreach (var (name, value) in Settings ?? [])
            if (config.TryWith(name, value, out var updated, out _))
                config = updated;

        // Enabled is applied after the settings, so --cache decides whether caching is on
        // regardless of the file or --cache-config.
        config = config with { Enabled = Enabled ?? config.Enabled };
        return config.ToCachingOptions(projectRoot, CacheDir);
    }
}

using BridaVan.Caching;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>Caching flags given on the command line; null means "left alone", so the saved setting wins.</summary>
public sealed record CachingOverrides(
    bool? Enabled = null,
    string? CacheDir = null,
    IReadOnlyList<KeyValuePair<string, string>>? Settings = null)
{
    /// <summary>Nothing given on the command line: the saved settings win outright.</summary>
    public static CachingOverrides None { get; } = new();

    /// <summary>The caching options the saved settings and these overrides together decide.</summary>
    /// <remarks>
    /// Settings that are unknown or out of range are skipped; <see cref="Enabled"/>, when given, wins over the saved file.
    /// </remarks>
    public CachingOptions? Resolve(string projectRoot)
    {
        CachingConfig config = CachingConfig.Load(projectRoot);
        // Settings are applied in the order given, so a repeated name takes its last valid value.
        // Rejected settings are dropped silently.
        foreach (KeyValuePair<string, string> setting in Settings ?? [])
        {
            if (config.TryWith(setting.Key, setting.Value, out CachingConfig adjusted, out _))
            {
                config = adjusted;
            }
        }

        // Enabled is applied last and outside TryWith, because TryWith rejects it. A null override
        // keeps the saved value.
        return (config with { Enabled = Enabled ?? config.Enabled }).ToCachingOptions(projectRoot, CacheDir);
    }
}

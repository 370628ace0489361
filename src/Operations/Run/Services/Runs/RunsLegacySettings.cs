using System.Globalization;
using BridaVan.Configuration;
using BridaVan.Shared.Storage;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Carries the parallel-run limit forward from the legacy
/// <c>orchestration.parallel_limit</c> local setting.
/// </summary>
public sealed class RunsLegacySettings : AppData.UserConfiguration.ILegacySettings
{
    public const string ParallelLimitKey = "orchestration.parallel_limit";

    public Type Section => typeof(RunQueueConfig);

    public IReadOnlyList<string> LocalKeys => [ParallelLimitKey];

    /// <summary>
    /// Yields null when the key is missing, not an invariant-culture integer, or below 1, so only
    /// values that pass the range rule are carried over.
    /// </summary>
    public async Task<IBridaVanConfig?> ReadAsync(ILocalStorage local, ISecureStorage secure)
    {
        var raw = await local.GetAsync(ParallelLimitKey).ConfigureAwait(false);
        // Invariant culture keeps parsing the same on every machine locale.
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var legacy)
            && legacy >= 1
                ? new RunQueueConfig { ParallelLimit = legacy }
                : null;
    }
}

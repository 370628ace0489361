using System.Threading;
using System.Threading.Tasks;
using BridaVan.Persistence;

namespace BridaVan.Configuration;

/// <summary>
/// The scoped store of the configuration file.
/// </summary>
public interface IConfigStore : IScopedStore
{
    /// <summary>
    /// The configuration as stored.
    /// </summary>
    Task<Config> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the configuration, applies <paramref name="change"/> to it, and writes the result back.
    /// </summary>
    Task<Config> UpdateAsync(System.Func<Config, Config> change, CancellationToken cancellationToken = default);

    /// <summary>
    /// <see cref="UpdateAsync(System.Func{Config, Config}, CancellationToken)"/> with a second step,
    /// <paramref name="whileLocked"/>, run while the store is locked.
    /// </summary>
    Task<Config> UpdateAsync(
        System.Func<Config, Config> change,
        System.Func<Config, System.Threading.Tasks.Task> whileLocked,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Brings the stored configuration up to the current shape and returns the errors found.
    /// </summary>
    Task<System.Collections.Generic.IReadOnlyList<ConfigError>> MigrateAsync(CancellationToken cancellationToken = default);
}

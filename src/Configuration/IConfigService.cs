using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Configuration;

/// <summary>
/// The resolved configuration.
/// </summary>
public interface IConfigService
{
    /// <summary>The current resolved snapshot.</summary>
    ResolvedConfig Current { get; }

    /// <summary>Raised when the configuration has changed.</summary>
    event EventHandler? Changed;

    /// <summary>
    /// Resolves the snapshot from every source.
    /// </summary>
    Task<ResolvedConfig> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>The effective configuration section for <typeparamref name="T"/>.</summary>
    T Get<T>() where T : class, IBridaVanConfig;

    /// <summary>
    /// Applies <paramref name="change"/> to the section <typeparamref name="T"/> in
    /// <paramref name="scope"/>.
    /// </summary>
    Task<ConfigChange<T>> ChangeAsync<T>(Func<T, IBridaVanConfig> change, Persistence.PersistenceScope? scope = null, CancellationToken cancellationToken = default)
        where T : class, IBridaVanConfig;

    /// <summary>
    /// Removes the section <typeparamref name="T"/> from <paramref name="scope"/> and returns the
    /// section as it then resolves.
    /// </summary>
    Task<T> UnsetAsync<T>(Persistence.PersistenceScope? scope = null, CancellationToken cancellationToken = default)
        where T : class, IBridaVanConfig;
}

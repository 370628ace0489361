using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Operations.Run.Engine;

using BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Obtains a <see cref="Run"/>'s secrets from their configured source.
/// </summary>
public interface IRunSecretsSource
{
    /// <summary>
    /// Returns the run's secrets.
    /// </summary>
    Task<RunSecrets> ReadAsync(Run run, CancellationToken cancellationToken = default);
}

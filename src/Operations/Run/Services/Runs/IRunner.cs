using System.Threading.Tasks;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Pluggable strategy that performs a <see cref="Run"/>.
/// </summary>
public interface IRunner
{
    /// <summary>
    /// Runs the supplied <see cref="Run"/>.
    /// </summary>
    Task ExecuteAsync(Run run);

    /// <summary>
    /// Stops any progress tied to the supplied <see cref="Run"/>.
    /// </summary>
    Task CancelAsync(Run run);
}

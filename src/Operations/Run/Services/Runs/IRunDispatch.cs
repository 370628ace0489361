using System.Threading.Tasks;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Hands a run to its device's worker, and takes it off again.
/// </summary>
public interface IRunDispatch
{
    /// <summary>Hands a run to its device's worker.</summary>
    Task DispatchAsync(Run run);

    /// <summary>Cancels a run on its device.</summary>
    Task CancelAsync(Run run);
}

using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>Binds one trigger to the surface that runs it.</summary>
public interface ITriggerRunStarter
{
    public bool Queues { get; }

    /// <summary>
    /// Lets a caller choose the starter that handles a given trigger before calling RunAsync.
    /// </summary>
    public bool CanRun(Trigger trigger);

    /// <returns>A description of the fire.</returns>
    public Task<string> RunAsync(Trigger trigger, IReadOnlyList<TriggeredRun> runs);
}

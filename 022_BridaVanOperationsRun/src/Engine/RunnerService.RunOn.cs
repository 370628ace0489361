using BridaVan.Surface;

namespace BridaVan.Operations.Run.Engine;

public sealed partial class RunnerService
{
    /// <summary>
    /// Walks a run on its connected surface: opens the session (plan, summary, the run's hook sinks), says which tools
    /// the surface carries, builds the agent over the surface and walks the tests.
    /// </summary>
    private static async Task<RunResult> RunOnAsync(
        RunSessionRequest request, BaseSurface surface, RunObservers observers, CancellationToken cancellationToken)
    {
        using var session = await RunSession.BeginAsync(request, observers.Run).ConfigureAwait(false);
        session.Hooks.OnSurfaceEquipped(ToolsOf(surface));
        var agent = AgentService.Build(request, surface, session.Guide, observers.Agent);
        return await session.WalkAsync(agent, observers.TestsStarting, cancellationToken).ConfigureAwait(false);
    }
}

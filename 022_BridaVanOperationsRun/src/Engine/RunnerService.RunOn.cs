using BridaVan.Surface;

namespace BridaVan.Operations.Run.Engine;

public sealed partial class RunnerService
{
    /// <summary>
    /// Walks a run on its connected surface: opens the session (plan, summary, the run's hook sinks), builds the agent over the surface and walks
    /// the tests, saying which tools the surface carries once the walk has opened it.
    /// </summary>
    private static async Task<RunResult> RunOnAsync(
        RunSessionRequest request, BaseSurface surface, RunObservers observers, CancellationToken cancellationToken)
    {
        using var session = await RunSession.BeginAsync(request, observers.Run).ConfigureAwait(false);
        var agent = AgentService.Build(request, surface, session.Guide, observers.Agent);
        // The tools are said once the walk has opened (bound) the surface: a screen target builds none before.
        return await session.WalkAsync(agent, async token =>
        {
            session.Hooks.OnSurfaceEquipped(ToolsOf(surface));
            if (observers.TestsStarting is { } starting) await starting(token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }
}

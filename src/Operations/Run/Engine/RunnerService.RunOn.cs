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
        // As for the agent: the run-log mapper first, then the observers' surface hooks, for the walk.
        IDisposable[] hooks = [surface.AddHooks(new SurfaceToRunLogMapper(request.Log)), .. observers.Surface.Select(surface.AddHooks)];
        try
        {
            // The tools are said once the walk has opened (bound) the surface: a screen target builds none before.
            return await session.WalkAsync(agent, async token =>
            {
                session.Hooks.OnSurfaceEquipped(ToolsOf(surface));
                if (observers.TestsStarting is { } starting) await starting(token).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            foreach (var hook in hooks) hook.Dispose();
        }
    }
}

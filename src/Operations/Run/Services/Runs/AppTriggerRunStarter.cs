using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Host;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Starts a trigger's runs on the app's queue for the open project, as the run host's starter does on its own. The runs
/// are queued and the tick goes on; their outcome is recorded when they end.
/// </summary>
public sealed class AppTriggerRunStarter(DeviceProfileService profiles, IRunQueue queue, IProjectScope project) : ITriggerRunStarter
{
    public bool Queues => true;

    public bool CanRun(Trigger trigger) => project.CurrentProjectPath is not null;

    public Task<string> RunAsync(Trigger trigger, IReadOnlyList<TriggeredRun> runs) =>
        new HostTriggerRunStarter(profiles.FindById, queue, project.CurrentProjectPath ?? throw new InvalidOperationException("No project is open."))
            .RunAsync(trigger, runs);
}

using System.Threading;
using System.Threading.Tasks;
using BridaVan.Operations.Run.Services.Runs;

namespace BridaVan.Run.Headless;

using Run = BridaVan.Operations.Run.Services.Runs.Run;

/// <summary>
/// The steps of the command, per run: preparing the set-up of a run from its settings, and driving a run to its end.
/// </summary>
internal interface ITriggeredRunSteps
{
    /// <summary>Prepares a run's set-up from its settings — the start side.</summary>
    Task<(HeadlessRunJob? Job, int BadSetup)> PrepareAsync(RunArgs options, CancellationToken cancellationToken);

    /// <summary>Drives a prepared run until the run ends — the end side.</summary>
    Task<int> DriveAsync(HeadlessRunJob job, Run run, CancellationToken cancellationToken);
}

/// <summary>The production <see cref="ITriggeredRunSteps"/>: the command's factory and console.</summary>
internal sealed class RunCommandSteps(RunSetupFactory setupFactory, CliConsole console) : ITriggeredRunSteps
{
    /// <summary>
    /// Only the console is passed on; the set-up factory is used only when driving a run.
    /// </summary>
    public Task<(HeadlessRunJob? Job, int BadSetup)> PrepareAsync(RunArgs options, CancellationToken cancellationToken) => RunCommand.PrepareAsync(options, console, null, cancellationToken);

    public Task<int> DriveAsync(HeadlessRunJob job, Run run, CancellationToken cancellationToken) => RunCommand.DriveAsync(job, run, setupFactory, console, cancellationToken);
}

/// <summary>Builds the set-up of a headless run from its settings.</summary>
internal delegate Task<HeadlessRunSetup> RunSetupFactory(RunArgs options, CancellationToken cancellationToken);

using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Starts a trigger's runs on the app's queue for the open project. The runs are queued and the tick goes on; their
/// outcome is recorded when they end.
/// </summary>
public sealed class AppTriggerRunStarter(DeviceProfileService profiles, IRunQueue queue, IProjectScope project) : ITriggerRunStarter
{
    public bool Queues => true;

    public bool CanRun(Trigger trigger) => project.CurrentProjectPath is not null;

    public async Task<string> RunAsync(Trigger trigger, IReadOnlyList<TriggeredRun> runs)
    {
        var projectRoot = project.CurrentProjectPath ?? throw new InvalidOperationException("No project is open.");
        var started = new List<Run>();
        var warnings = new List<string>();
        foreach (var run in runs)
        {
            var targetPath = run.Plan is null
                ? Path.Combine(projectRoot, run.TargetPath!.Replace('/', Path.DirectorySeparatorChar))
                : RunnerContext.TestsDirOf(projectRoot);
            var profile = run.ProfileId is { } id ? profiles.FindById(id) : null;
            if (profile is null)
            {
                if (run.Plan is null) return "skipped — device profile no longer exists";
                if (run.ProfileId is null) return $"skipped — Test plan '{run.Plan}' has no device — open it and pick one.";
                warnings.Add($"Device '{run.ProfileId}' no longer exists — skipped.");
                continue;
            }

            started.Add(queue.Run(targetPath, profile, run.Plan, run.Origin.Source, run.Origin.Detail));
        }

        if (started.Count == 0) return $"skipped — None of the devices in test plan '{runs[0].Plan}' exist anymore — update the plan on the Test Plans page.";

        await Task.WhenAll(started.Select(r => r.Completion));
        if (started.Count == 1 && warnings.Count == 0) return OutcomeOf(started[0]);
        return string.Join("; ", started.Select(r => $"{r.ProfileName}: {OutcomeOf(r)}").Concat(warnings.Select(w => $"skipped — {w}")));
    }

    private static string OutcomeOf(Run run) =>
        run.Status is RunStatus.Skipped or RunStatus.Rejected ? $"skipped — {run.ResultMessage}" : run.ResultMessage ?? "";
}

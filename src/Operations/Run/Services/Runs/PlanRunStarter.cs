using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Shared;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>What starting a test plan came to: the runs started, one per device, the devices skipped, or why nothing ran.</summary>
public sealed record PlanStart(IReadOnlyList<Run> Started, IReadOnlyList<string> Warnings, string? Error);

/// <summary>Starts a test plan of the open project: one run of the plan's tests on each of its devices.</summary>
public sealed class PlanRunStarter(IProjectScope project, IRunQueue queue, DeviceProfileService profiles)
{
    /// <summary>Starts the plan saved as <paramref name="planName"/> (its file name without extension).</summary>
    public PlanStart Start(string planName, RunSource source = RunSource.Manual, string? sourceDetail = null)
    {
        if (project.CurrentProjectPath is not { } root) return new PlanStart([], [], "No project is open.");
        TestPlan plan;
        try
        {
            plan = TestPlan.LoadByStem(Path.Combine(root, "plans"), planName);
        }
        catch (Exception ex) when (ex is FileNotFoundException or TestPlanException)
        {
            return new PlanStart([], [], ex.Message);
        }

        if (plan.Tests.Count == 0 || plan.Expand(root).TestFiles.Count == 0)
            return new PlanStart([], [], $"Test plan '{planName}' selects no tests — nothing to run.");
        if (plan.Devices.Count == 0)
            return new PlanStart([], [], $"Test plan '{planName}' has no device — open it and pick one.");

        var started = new List<Run>();
        var warnings = new List<string>();
        foreach (var deviceId in plan.Devices)
        {
            if (profiles.FindById(deviceId) is not { } profile)
            {
                warnings.Add($"Device '{deviceId}' no longer exists — skipped.");
                continue;
            }

            started.Add(queue.Run(RunnerContext.TestsDirOf(root), profile, planName, source, sourceDetail));
        }

        return started.Count == 0
            ? new PlanStart([], warnings, $"None of the devices in test plan '{planName}' exist anymore — update the plan on the Test Plans page.")
            : new PlanStart(started, warnings, null);
    }
}

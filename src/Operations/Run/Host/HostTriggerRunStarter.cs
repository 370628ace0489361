using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Host;

using BridaVan.Devices.Declarations;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Services.Runs;

/// <summary>Starts a trigger's runs on the run host's queue, resolving each run's device profile on this host and reporting
/// what it could not.</summary>
public sealed class HostTriggerRunStarter(Func<string, Profile?> profileOf, IRunQueue queue, string projectRoot) : ITriggerRunStarter
{
    public bool Queues => false;

    public bool CanRun(Trigger trigger) => true;

    public async Task<string> RunAsync(Trigger trigger, IReadOnlyList<TriggeredRun> runs)
    {
        var started = new List<Run>();
        var warnings = new List<string>();
        foreach (var run in runs)
        {
            // A plan run targets the project's tests directory; a single run targets its own path,
            // with forward slashes turned into this host's separator.
            var targetPath = run.Plan is null
                ? Path.Combine(projectRoot, run.TargetPath.Replace('/', Path.DirectorySeparatorChar))
                : RunnerContext.TestsDirOf(projectRoot);
            var profile = run.ProfileId is { } id ? profileOf(id) : null;
            if (profile is null)
            {
                // A run without a plan aborts the whole call on a missing profile, even if earlier
                // runs were already queued.
                if (run.Plan is null) return "skipped — device profile no longer exists";
                if (run.ProfileId is null) return $"skipped — Test plan '{run.Plan}' has no device — open it and pick one.";
                // A plan device that is gone is skipped with a warning so the other devices in the
                // plan still run.
                warnings.Add($"Device '{run.ProfileId}' no longer exists — skipped.");
                continue;
            }

            started.Add(queue.Enqueue(new RunRequest(new TestSpec(targetPath, run.Plan, null), new SurfaceSpec(profile),
                new RunOrigin(run.Origin.Source, run.Origin.Detail)), new QueueOptions(ProjectRoot: projectRoot)));
        }

        // Reached only for plan runs where every device was missing; an empty runs list would fail
        // on runs[0].
        if (started.Count == 0) return $"skipped — None of the devices in test plan '{runs[0].Plan}' exist anymore — update the plan on the Test Plans page.";

        await Task.WhenAll(started.Select(r => r.Completion));
        // A lone run with no warnings reports its outcome bare; otherwise each run is prefixed
        // with its profile name, e.g. "A: passed; B: failed; skipped — Device 'x' …".
        if (started.Count == 1 && warnings.Count == 0) return OutcomeOf(started[0]);
        return string.Join("; ", started.Select(r => $"{r.ProfileName}: {OutcomeOf(r)}").Concat(warnings.Select(w => $"skipped — {w}")));
    }

    static string OutcomeOf(Run run) => run.Status == RunStatus.Skipped ? $"skipped — {run.ResultMessage}" : run.ResultMessage ?? "";
}

using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
///     One run a trigger's fire produces. Plan triggers fan out per device; test triggers
///     produce one run.
/// </summary>
public sealed record TriggeredRun(
    string? TargetPath,
    string? Plan,
    string? ProfileId,
    RunOrigin Origin);

/// <summary>
///     The runs a trigger's fire produces, or the reason none can. Skips are an outcome, not an
///     exception — a tick must never throw over a deleted plan or test.
/// </summary>
public sealed record TriggeredRuns(IReadOnlyList<TriggeredRun> Runs, string? Problem)
{
    /// <summary>
    /// Only kind "plan" fans out by plan; every other kind is treated as a single test run.
    /// </summary>
    public static TriggeredRuns Of(Trigger trigger, string projectRoot, string? provenance)
    {
        var origin = new RunOrigin(SourceOf(trigger), provenance);
        return trigger.Kind == "plan"
            ? PlanRuns(trigger, projectRoot, origin)
            : TestRun(trigger, projectRoot, origin);
    }

    /// <summary>
    ///     The run source recorded for a trigger's runs; triggers of other kinds count as Scheduled.
    /// </summary>
    public static RunSource SourceOf(Trigger trigger) => trigger switch
    {
        EmailTrigger => RunSource.Email,
        FileWatchTrigger => RunSource.FileWatch,
        _ => RunSource.Scheduled,
    };

    private static TriggeredRuns TestRun(Trigger trigger, string projectRoot, RunOrigin origin)
    {
        // Target paths are stored with forward slashes and converted to the platform separator
        // before the existence check.
        if (!File.Exists(Path.Combine(projectRoot,
                trigger.TargetPath.Replace('/', Path.DirectorySeparatorChar))))
        {
            return new TriggeredRuns([], "test file no longer exists");
        }

        // An empty profile id means no profile, passed on as null.
        var profile = trigger.ProfileId.Length > 0 ? trigger.ProfileId : null;
        return new TriggeredRuns([new TriggeredRun(trigger.TargetPath, null, profile, origin)], null);
    }

    private static TriggeredRuns PlanRuns(Trigger trigger, string projectRoot, RunOrigin origin)
    {
        var stem = Path.GetFileNameWithoutExtension(trigger.TargetPath);
        TestPlan plan;
        try
        {
            // Plans are looked up by the target's file name stem under the project's plans folder.
            plan = TestPlan.LoadByStem(Path.Combine(projectRoot, "plans"), stem);
        }
        catch (Exception exception) when (exception is FileNotFoundException or TestPlanException)
        {
            // A missing or invalid plan becomes a skip reason rather than an exception, so the
            // tick carries on.
            return new TriggeredRuns([], exception.Message);
        }

        // A plan without tests, or whose tests resolve to no test files, has nothing to run.
        if (plan.Tests.Count == 0 || plan.Expand(projectRoot).TestFiles.Count == 0)
        {
            return new TriggeredRuns([],
                $"Test plan '{stem}' selects no tests — nothing to run.");
        }

        // A plan with no devices still runs once, with a null device; otherwise there is one run
        // per device.
        IReadOnlyList<string?> devices = plan.Devices.Count > 0 ? [.. plan.Devices] : [null];
        return new TriggeredRuns(
            devices.Select(device => new TriggeredRun(null, stem, device, origin)).ToList(),
            null);
    }
}

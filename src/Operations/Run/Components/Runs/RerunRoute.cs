using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.Devices.Declarations;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Decides how a confirmed run plans its next execution — and refuses, on its own, with the
/// reason, when it cannot.
/// </summary>
public abstract record RerunRoute
{
    public const string UnknownRunTarget = "This run recorded no target — it predates rerun support";
    public const string UnknownTestFile = "No test file is known for this folder";
    public const string NothingFailed = "No test of this run failed or broke";
    public const string FailedFilesUnknown = "No file is known for any of the failed tests";

    private const string DeviceUnrecorded =
        "This run predates the device being recorded — pick the device to rerun on.";
    private const string DeviceGone =
        "The device this run used no longer exists — pick the device to rerun on.";

    private RerunRoute()
    {
    }

    /// <summary>
    /// The run's own planned test files on its recorded device, falling back to the run's
    /// rerun target when it recorded no planned files.
    /// </summary>
    public static RerunRoute ForRun(RunSummary run, Func<string, Profile?> findProfile)
    {
        // Planned files win over the recorded target, so a run that ran a chosen set of files
        // reruns exactly that set and counts as a selection.
        if (run.PlannedTestFiles is { Count: > 0 } plannedFiles)
            return OnRecordedDevice(run, run.Title, plannedFiles, findProfile, isSelection: true, RerunLabel(run, "Rerun"));

        // RerunTarget falls back to the source file of the run's only test, so a run with no
        // recorded target can still rerun when it had one test.
        var folder = run.RerunTarget;
        if (folder is null)
            return new Refused(UnknownRunTarget);

        // The rerun target is passed on as one target, whatever its name contains.
        return OnRecordedDevice(run, run.Title, [folder], findProfile);
    }

    /// <summary>
    /// One test of a run, rerun from its source file on the device the run used.
    /// </summary>
    public static RerunRoute ForTest(RunSummary run, TestSummary test, Func<string, Profile?> findProfile)
    {
        var source = test.SourcePath;
        if (source is null)
            return new Refused(UnknownTestFile);

        return OnRecordedDevice(run, test.Name, [source], findProfile, isSelection: true);
    }

    /// <summary>
    /// The failed and broken tests of one run, back up as a single continuation.
    ///
    /// <para>
    /// Passed tests are dropped. The result is named for the run it came from.
    /// </para>
    /// </summary>
    public static RerunRoute ForFailed(RunSummary run, Func<string, Profile?> findProfile)
    {
        var failed = run.FailedTests();
        if (failed.Count == 0)
            return new Refused(NothingFailed);

        // Tests with no known source file are dropped silently; the route refuses only when none
        // of the failed tests has a file.
        var files = failed.Select(t => t.SourcePath).OfType<string>().ToList();
        if (files.Count == 0)
            return new Refused(FailedFilesUnknown);

        return OnRecordedDevice(run, run.Title + " — failed tests", files, findProfile,
            isSelection: true, RerunLabel(run, "Rerun Failed"));
    }

    /// <summary>
    /// Names a rerun after the run's plan, with the kind of rerun in brackets; null when the run
    /// has no plan.
    /// </summary>
    private static string? RerunLabel(RunSummary run, string suffix)
        => run.Plan is { Length: > 0 } plan ? $"{plan} ({suffix})" : null;

    private static RerunRoute OnRecordedDevice(
        RunSummary run,
        string subject,
        IReadOnlyList<string> targets,
        Func<string, Profile?> findProfile,
        bool isSelection = false,
        string? label = null)
    {
        // A missing ProfileId and a profile that no longer resolves both lead to PickDevice, each
        // with its own reason, so a run is never started on a device it did not record.
        if (run.ProfileId is null)
            return new PickDevice(subject, targets, DeviceUnrecorded, isSelection, label);

        // findProfile returns null when no profile has this id, and that is read as the device
        // being gone.
        var profile = findProfile(run.ProfileId);
        return profile is null
            ? new PickDevice(subject, targets, DeviceGone, isSelection, label)
            : new Start(targets, profile, isSelection, label);
    }

    /// <summary>
    /// Starts the run on <paramref name="Profile"/> — the run's own device on a rerun, or the one
    /// the user picked when the original is gone.
    /// </summary>
    public sealed record Start(
        IReadOnlyList<string> Targets,
        Profile Profile,
        bool IsSelection = false,
        string? Label = null) : RerunRoute;

    /// <summary>
    /// The run cannot be repeated as it stands, but says why — for the device: it predates the
    /// device being recorded, or ran on one that no longer exists.
    /// </summary>
    public sealed record PickDevice(
        string Subject,
        IReadOnlyList<string> Targets,
        string Reason,
        bool IsSelection = false,
        string? Label = null) : RerunRoute;

    /// <summary>
    /// Reason is one of the public constants above, so callers can match on the text.
    /// </summary>
    public sealed record Refused(string Reason) : RerunRoute;
}

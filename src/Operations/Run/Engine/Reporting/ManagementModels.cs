using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine.Reporting;

// The Management report page is a read-only view over past runs kept in run folders on disk.
// These records are its data model. CanHaveReport / HasReport distinguish a test or run that
// has no report to link to from one that does.

/// <summary>
/// One test inside a run, as shown on the Management run page.
/// </summary>
public sealed record ManagementRunTest(
    string Name,
    string Status,
    string? Duration = null,
    // True when the test produced its own report; a link should point at it.
    bool HasReport = false,
    // True when the test is expected to produce a report even if it can't be found on disk.
    bool CanHaveReport = false);

/// <summary>
/// One run folder on disk and the tests it holds.
/// </summary>
public sealed record ManagementRunRecord(
    string Folder,              // folder name
    string Path,                // full path to the run folder
    DateTimeOffset StartedAt,
    string Title,
    string? Plan,
    string? Device,
    IReadOnlyList<ManagementRunTest> Tests)
{
    // Phases whose failure could not be written into this run's report. Empty by default.
    public IReadOnlyList<ManagementPhaseFailure> PhaseFailures { get; init; } = [];
}

/// <summary>
/// A test's row on the test-centric page: the same test across runs.
/// </summary>
public sealed record ManagementTestRow(
    string Name,
    int Runs,
    TestTally Counts,
    string LastStatus,
    DateTimeOffset LastRunAt);

/// <summary>
/// One run as shown on the test page: when it was, which run, that test's outcome there, and whether
/// that one test result has its own report to link to.
/// </summary>
public sealed record ManagementExecution(
    string RunFolder,
    DateTimeOffset StartedAt,
    string Run,
    string Test,
    string Status,
    string Duration,
    bool HasReport,
    bool CanHaveReport);

/// <summary>
/// One report-phase failure that could not be recorded in the run's report.
/// </summary>
public sealed record ManagementPhaseFailure(
    string Name,
    string Kind,
    string Status,
    string Reason);

using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>Immutable data for a single run card.</summary>
public sealed class RunSummary
{
    /// <summary>
    /// FullPath and DisplayName are carried for display; no rerun decision here reads them.
    /// </summary>
    public required string Folder { get; init; }
    public required string FullPath { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// FailedTests, SingleTestSource and the fallback Title read this list, so it must not be null
    /// even for a run that reported nothing.
    /// </summary>
    public required List<TestSummary> Tests { get; init; }
    public RunStats? Stats { get; init; }
    /// <summary>
    /// An empty plan is treated like a missing one by Title, CanRerun and the rerun labels.
    /// </summary>
    public string? Plan { get; init; }
    /// <summary>The tests the run declared when it started.</summary>
    public IReadOnlyList<string>? PlannedTests { get; init; }

    /// <summary>The files the planned tests were run from.</summary>
    public IReadOnlyList<string>? PlannedTestFiles { get; init; }

    /// <summary>The folder or <c>folder:testFile</c> target the run recorded. Null when
    /// nothing was recorded.</summary>
    public string? Target { get; init; }

    /// <summary>The id of the device profile the run executed on, when recorded.</summary>
    public string? ProfileId { get; init; }

    /// <summary>The run's own label, when it has one.</summary>
    public string? Label { get; init; }

    /// <summary>What a rerun targets: the recorded target, or else the source file of the
    /// run's only test. Null when neither is known.</summary>
    public string? RerunTarget => Target ?? SingleTestSource();

    /// <summary>
    /// Whether the run can start a new execution from what it recorded — its own plan, a
    /// target, or the one test it ran.
    /// </summary>
    public bool CanRerun => (Plan is { Length: > 0 }) || RerunTarget is not null;

    /// <summary>The tests a rerun can actually revisit, in run order.
    /// Only tests whose status counts as a failure are kept.</summary>
    public IReadOnlyList<TestSummary> FailedTests()
        => Tests.Where(t => TestOutcomes.FromReportVerdict(t.Status) is { } outcome
                            && TestOutcomes.IsFailure(outcome)).ToList();

    /// <summary>
    /// A run counts as a single test by its declared tests when it has any, else by its reported
    /// non-lifecycle tests; exactly one name is required.
    /// </summary>
    private string? SingleTestSource()
    {
        // Declared tests win even when the run reported others, so a run that planned one test but
        // reported more still reruns through that test's source.
        var names = TestNames();
        if (names.Count != 1)
            return null;
        // The name match is ordinal and case-sensitive. When the planned name has no matching
        // reported test, or that test has no SourcePath, the result is null.
        return Tests.FirstOrDefault(t => string.Equals(t.Name, names[0], StringComparison.Ordinal))?.SourcePath;
    }

    /// <summary>The run's label, else its plan, else its first test and how many more.</summary>
    public string Title => Label is { Length: > 0 } label
        ? label
        : Plan is { Length: > 0 } plan
            ? plan
            : TestNames() is { Count: var count } names
                ? count switch { 0 => "No tests recorded", 1 => names[0], _ => $"{names[0]} +{count - 1} more" }
                : "No tests recorded";

    /// <summary>The tests the run was asked to run, or else the tests it reported, without
    /// lifecycle folders.</summary>
    private IReadOnlyList<string> TestNames() => PlannedTests is { Count: > 0 } planned
        ? planned
        : Tests.Select(t => t.Name).Where(n => !IsLifecycleArtifact(n)).ToList();

    /// <summary>How many tests the run declared it would execute.</summary>
    public int TestCount => TestNames().Count;
    /// <summary>
    /// When the run started, with its time zone. Null for a record that predates this field, or
    /// an unreadable one.
    /// </summary>
    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>
    /// When the first test began executing. Null for a record that predates it.
    /// </summary>
    public DateTimeOffset? ExecutionStartedAt { get; init; }

    /// <summary>
    /// When the run finished. Null on a record written before it was recorded, and on a run
    /// still in flight.
    /// </summary>
    public DateTimeOffset? EndedAt { get; init; }

    /// <summary>
    /// What the run spent, in US dollars. Null until the run has a record
    /// that can be read.
    /// </summary>
    public decimal? TotalCost { get; init; }

    /// <summary>
    /// The name of the device profile the run executed on, when the record names one.
    /// </summary>
    public string? ProfileName { get; init; }

    /// <summary>
    /// The reason the run could not run its tests at all, when one was recorded.
    /// </summary>
    public string? Failure { get; init; }

    /// <summary>
    /// Lifecycle folders sit among the reported tests but are not tests, so they are left out of
    /// names, counts and titles.
    /// </summary>
    internal static bool IsLifecycleArtifact(string folderName) => TestTally.IsLifecycleName(folderName);

    /// <summary>
    /// The trigger that started the run, when the record carries it.
    /// </summary>
    public RunSource? Source { get; init; }

    /// <summary>Extra text about the run's source. Null when the source carried no text.</summary>
    public string? SourceDetail { get; init; }

    /// <summary>Path to the run's summary report, when one exists.</summary>
    public string? SummaryReportPath { get; init; }

    /// <summary>
    /// Path to the run's conversation file, when one exists.
    /// </summary>
    public string? ConversationPath { get; init; }

    /// <summary>The folder that held this run's downloads while it executed, when known.</summary>
    public string? DownloadsFolder { get; init; }

    /// <summary>
    /// These lists default to empty rather than null, so callers can enumerate them on records that
    /// carry none.
    /// </summary>
    public List<string> HtmlReports { get; init; } = new();

    /// <summary>Bare file names downloaded during the run.</summary>
    public List<string> DownloadedFiles { get; init; } = new();
}

/// <summary>Immutable data for a single test within a run.</summary>
public sealed class TestSummary
{
    public required string Name { get; init; }
    public required string Folder { get; init; }
    /// <summary>
    /// Report, Status and ReportState have setters although the class is described as immutable;
    /// they can change after the summary is built.
    /// </summary>
    public string? Report { get; set; }
    public string? ReportPath { get; init; }
    /// <summary>
    /// Status is a report verdict string; FailedTests keeps a test only when FromReportVerdict
    /// recognises it and IsFailure holds, so a null or unknown status is never counted as failed.
    /// </summary>
    public string? Status { get; set; }
    /// <summary>
    /// The state of the test's execution report.
    /// </summary>
    public ExecutionReportState? ReportState { get; set; }
    public string? SourcePath { get; init; }
}

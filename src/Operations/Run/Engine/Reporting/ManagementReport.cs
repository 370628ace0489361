using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>A single run (execution folder) inside the management report.</summary>
/// <param name="Folder">Folder name as it appears on disk (relative to the execution-results root).</param>
/// <param name="StartedAt"><c>execution.startedAt</c>; falls back to the most recent manifest entry when unavailable.</param>
/// <param name="Title"><c>execution.title</c>.</param>
/// <param name="Plan"><c>execution.plan</c>.</param>
/// <param name="Device"><c>execution.device.name</c>.</param>
/// <param name="Counts">Test counts (all outcomes, including not-run and incomplete).</param>
/// <param name="Excluded">True when the run failed during app preparation and was dropped from the leaderboards.</param>
public sealed record ManagementRunRow(
    string Folder,
    DateTimeOffset StartedAt,
    string Title,
    string Plan,
    string Device,
    TestTally Counts,
    bool Excluded)
{
    /// <summary>Not from the persisted summary — computed once when a report is built <em>after</em> a run, left
    /// empty when one is reloaded from disk (nothing consumes it from a reloaded report).</summary>
    public IReadOnlyList<ManagementPhaseFailure> PhaseFailures { get; init; } = [];

    /// <summary>Not-run tests that came after a test whose failure was not explained — a lower bound on the
    /// still-unexplained failures, computed from the same set as <see cref="PhaseFailures"/>. Defaults to 0.</summary>
    public int NotRun { get; init; }
}

/// <summary>One per-day bucket of the dashboard run-volume chart.</summary>
/// <param name="Date">The day (UTC).</param>
/// <param name="Tests">Tests that ran that day.</param>
/// <param name="Passed">Of those, those that passed.</param>
public sealed record ManagementDay(DateOnly Date, int Tests, int Passed);

/// <summary>
/// Structured once-built management-report dataset — the single shared source for the JSON artifact, the terminal
/// pin and the dashboard (see <c>docs/features/management-dashboard.md</c>, “Shared data shape”; <c>…-plan.md</c>,
/// slice 1, Phase B).
/// </summary>
/// <remarks>
/// <para>Tests are aggregated <strong>by file name</strong> across runs — the engine never reads a test script's
/// contents, so a test is its file name; display titles are looked up (never parsed) from each run's manifest.
/// Toolkit tests have no designated file name, so they don't aggregate and appear only on execution rows; the same
/// applies to tests that never started. A test's <em>effective</em> outcome within a run overrides a booked
/// fast-forward "Pass" with the final verdict once a NUnit rerun re-ran it — see
/// <c>docs/features/reruns-and-flakiness.md</c>.</para>
/// <para>Schema version <see cref="CurrentSchemaVersion"/>. New optional fields must stay additive — older readers
/// ignore unknown fields — and a <see cref="ManagementReportLoader"/> warning surfaces when the file was written by
/// a *newer* version than the reader's. Missing optional parts are omitted, never sentinel-filled.</para>
/// </remarks>
/// <param name="SchemaVersion">Contract version of this artifact; see <see cref="CurrentSchemaVersion"/>.</param>
/// <param name="Kind">Artifact discriminator; always <see cref="KindName"/>.</param>
/// <param name="Project">Project directory name the report covers.</param>
/// <param name="From">First UTC day of the analysed range.</param>
/// <param name="To">Last UTC day of the analysed range (inclusive).</param>
/// <param name="FirstRunAt">Earliest counted run's start time, or <c>null</c>.</param>
/// <param name="LastRunAt">Latest counted run's start time, or <c>null</c> — drives “days since last run” and the
/// dashboard's “last run” sort.</param>
/// <param name="Plans">Distinct plan names over all runs in range.</param>
/// <param name="Devices">Distinct device names over all runs in range.</param>
/// <param name="Details">Finding thresholds in effect.</param>
/// <param name="Totals">Sum of the per-outcome across all aggregated tests.</param>
/// <param name="Tests">Per-test rows (see type remarks).</param>
/// <param name="Runs">Execution rows, newest first (ties: folder name), up to <see cref="ManagementReportDetails.MaxRows"/>.</param>
/// <param name="Days">Per-day volume buckets, ascending.</param>
/// <param name="Executions">Recent execution rows (folder → manifest title), for the dashboard drill-down.</param>
/// <param name="RunNameFilter">The <c>--run-name</c> selection the report was scoped to, or <c>null</c> for the whole project.</param>
public sealed record ManagementReport(
    int SchemaVersion,
    string Kind,
    string Project,
    DateOnly From,
    DateOnly To,
    DateTimeOffset? FirstRunAt,
    DateTimeOffset? LastRunAt,
    IReadOnlyList<string> Plans,
    IReadOnlyList<string> Devices,
    ManagementReportDetails Details,
    TestTally Totals,
    IReadOnlyList<ManagementTestRow> Tests,
    IReadOnlyList<ManagementRunRow> Runs,
    IReadOnlyList<ManagementDay> Days,
    IReadOnlyList<ManagementExecution> Executions,
    string? RunNameFilter)
{
    /// <summary>The artifact contract version this build writes.</summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>The <see cref="Kind"/> discriminator value for the single self-contained artifact.</summary>
    public const string KindName = "management-report";

    /// <summary>
    /// One option set is built once and reused for every serialisation, so System.Text.Json can
    /// cache type metadata instead of rebuilding it on each call. It must not be modified after
    /// first use, because the library rejects changes to options that have already been used. Every
    /// property name and enum value it produces is part of the persisted contract. Switching the
    /// naming policy renames every JSON key. Renaming an enum member changes the string written for
    /// it, since enums go out as camelCase names rather than numbers. Either change is a breaking
    /// change and not an additive one, which the schema rules forbid without a new schema version.
    /// Indentation only affects layout, so turning it off leaves the data and its readers
    /// unaffected.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary><see cref="Runs"/> minus the ones excluded for a failed app preparation — the leaderboards, the
    /// absolute-fail table and the pin count inside <see cref="Runs"/> only; <see cref="Days"/> and the test rows
    /// count every run.</summary>
    public IEnumerable<ManagementRunRow> CountedRuns() => Runs.Where(r => !r.Excluded);

    /// <summary>Serialises this report using the shipped option set (camelCase, indented, enum strings).</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);
}

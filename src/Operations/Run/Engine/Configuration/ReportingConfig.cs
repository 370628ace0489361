using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BridaVan.Configuration;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Persistence;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// When a run writes an Execution Report, and the Model its reporter is called with.
/// </summary>
[ConfigKey("reporting")]
[Scopes(PersistenceScope.Run,
    PersistenceScope.Project,
    PersistenceScope.Profile,
    PersistenceScope.Workspace,
    Default = PersistenceScope.Profile)]
public sealed record ReportingConfig : IConfigPart<BridaVanConfig>
{
    [Description("When a test gets an Execution Report: always, failures (failed or broken tests) or never.")]
    public ReportPolicy CreateReport { get; init; }

    public ModelSelection Model { get; init; } = new();
}

/// <summary>The names of when a report is written: always, failures or never.</summary>
public static class ReportPolicies
{
    /// <summary>
    /// Parse tries only the policies listed here. A policy missing from this list can never be
    /// parsed.
    /// </summary>
    public static IReadOnlyList<ReportPolicy> All { get; } =
    [
        ReportPolicy.Always,
        ReportPolicy.Failures,
        ReportPolicy.Never
    ];

    /// <summary>
    /// Any value other than Failures and Never, including one outside the enum, is named "always".
    /// Parse takes the first policy whose name matches, so a new policy needs a distinct name here.
    /// </summary>
    public static string NameOf(ReportPolicy policy) => policy switch
    {
        ReportPolicy.Failures => "failures",
        ReportPolicy.Never => "never",
        _ => "always"
    };

    /// <summary>
    /// The policy named by a project.json, compared case-insensitively, ignoring
    /// surrounding whitespace; no other spelling is accepted.
    /// </summary>
    public static ReportPolicy? Parse(string? name)
        => All.Select(p => (ReportPolicy?)p)
            .FirstOrDefault(p => string.Equals(NameOf(p!.Value), name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether a result with this status owes an Execution Report under this policy.
    /// The statuses that count as failures are TestResultStatus's.
    /// </summary>
    public static bool WantsReportFor(this ReportPolicy policy, string status) => policy switch
    {
        ReportPolicy.Always => true,
        ReportPolicy.Failures => TestResultStatus.IsFailure(status),
        _ => false
    };

    /// <summary>
    /// The policy in force for a run of the plan with this stem — the plan's createReport
    /// when it has one, the project default otherwise (or for a run with no plan). A
    /// missing or unreadable plan falls back to the project default exactly like an
    /// omitted one.
    /// </summary>
    public static ReportPolicy For(ReportingConfig project, string projectRoot, string? planStem)
    {
        // An empty stem counts as no plan, so LoadByStem is never called with one.
        if (string.IsNullOrEmpty(planStem))
            return project.CreateReport;

        try
        {
            var plan = TestPlan.LoadByStem(Path.Combine(projectRoot, "plans"), planStem);
            // A plan whose createReport is null defers to the project. A plan can override the
            // project default but cannot clear it.
            return plan.CreateReport ?? project.CreateReport;
        }
        catch (Exception e) when (e is FileNotFoundException or TestPlanException or IOException)
        {
            // Only these three exception kinds fall back. Any other error from loading the plan
            // reaches the caller.
            return project.CreateReport;
        }
    }
}

/// <summary>The project's report format and status definition files.</summary>
public static class ReportingFiles
{
    private const string UtilsFolder = "utils";

    /// <summary>Relative to the project root.</summary>
    public const string FormatRelativePath = "utils/format.md";

    /// <summary>Relative to the project root.</summary>
    public const string StatusRelativePath = "utils/status.md";

    /// <summary>
    /// The default status definitions: written to utils/status.md by
    /// EnsureStatusDefinitions, and used in place of the file when it is absent or blank.
    /// </summary>
    public const string DefaultStatusDefinitions =
        """
        Record exactly one of these statuses when a test ends.

        - **PASSED** — every step ran and the expected outcome was observed.
        - **FAILED** — the system did not behave as the test expects: an expected outcome was not observed, or a step is not applicable to what the screen shows.
        - **WARNING** — the expected outcome was observed, but something noteworthy went wrong on the way (e.g. a slow response, a minor visual deviation).
        - **BROKEN** — the test could not be executed because of an error that is not the system under test (crash, infrastructure or tool failure, exception).
        - **SKIPPED** — the test was intentionally not executed (e.g. its precondition was not met).
        """;

    /// <summary>
    /// The project's format.md content, or "" when the file is absent or unreadable.
    /// </summary>
    public static string ReadFormat(string projectRoot) =>
        ReadOrEmpty(Path.Combine(projectRoot, UtilsFolder, "format.md"));

    /// <summary>
    /// The project's status definitions, or DefaultStatusDefinitions when the file is
    /// absent, unreadable or blank.
    /// </summary>
    public static string ReadStatusDefinitions(string projectRoot)
    {
        var content = ReadOrEmpty(Path.Combine(projectRoot, UtilsFolder, "status.md"));
        // Because ReadOrEmpty trims, a file holding only whitespace counts as blank and yields the
        // defaults.
        return content.Length > 0 ? content : DefaultStatusDefinitions;
    }

    /// <summary>
    /// Writes DefaultStatusDefinitions to utils/status.md beside the project.json at
    /// projectRoot, creating utils/ when missing, when the file does not exist. Returns
    /// whether it wrote: existing content — including empty — is the user's, untouched.
    /// </summary>
    public static bool EnsureStatusDefinitions(string projectRoot)
    {
        var path = Path.Combine(projectRoot, UtilsFolder, "status.md");
        // An existing file, even an empty one, is left alone. ReadStatusDefinitions still
        // substitutes the defaults for an empty one.
        if (File.Exists(path))
            return false;

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The trailing newline does not matter to readers, because ReadOrEmpty trims it away.
        File.WriteAllText(path, DefaultStatusDefinitions + "\n");
        return true;
    }

    private static string ReadOrEmpty(string path)
    {
        try
        {
            // Trimmed so that whitespace-only content reads as "" and callers can test Length
            // alone.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }
}

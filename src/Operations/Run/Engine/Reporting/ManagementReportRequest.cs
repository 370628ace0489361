namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// A <c>report</c> (middle mode) invocation: the caller's filters (period, plans, devices,
/// run name, exclusions) plus operator metadata the packaging renders without interpreting.
/// Every collection defaults to its allow-all/none meaning: empty plans = every plan, empty
/// devices AND empty excluded = no constraint, and no run name = every run.
/// </summary>
public sealed record class ManagementReportRequest
{
    /// <summary>Independent filter: the report's period bounds (both inclusive).</summary>
    public required DateOnly From { get; init; }

    /// <summary><see cref="From" />, the other end of the period.</summary>
    public required DateOnly To { get; init; }

    /// <summary>Plans TO INCLUDE by _run.json_ Plan name; empty = all plans.</summary>
    public IReadOnlySet<string> Plans { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Independent filters: devices TO INCLUDE by _run.json_ Device platform; empty = all devices.</summary>
    public IReadOnlySet<string> Devices { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Independent filter: the NAME of the run the report is about. Null = all runs.
    /// </summary>
    public string? RunName { get; init; }

    /// <summary>
    /// Independent filters: results NEVER to include - the same axes, different verb
    /// (contrast <see cref="Plans" />/<see cref="Devices" />, which name what IS wanted).
    /// </summary>
    public IReadOnlySet<string> Excluded { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// <c>true</c>: the joint report's execution summary also carries the per-test
    /// evidence cells.
    /// </summary>
    public bool IncludeExecutionReports { get; init; }

    /// <summary>
    /// The operator's own metadata - version, author, prepared-for, a reference number,
    /// remarks. Absent = <see cref="ManagementReportDetails.None" />: no metadata render.
    /// </summary>
    public ManagementReportDetails Details { get; init; } = ManagementReportDetails.None;
}

/// <summary>
/// Operator-supplied metadata of a middle-mode joint report, rendered verbatim and never
/// interpreted. Nothing is required.
/// </summary>
public sealed record ManagementReportDetails(
    string? SoftwareVersion = null,
    string? Author = null,
    string? PreparedFor = null,
    string? Reference = null,
    string? Remarks = null
)
{
    /// <summary>The absent set: the joint report renders no metadata.</summary>
    public static ManagementReportDetails None { get; } = new();
}

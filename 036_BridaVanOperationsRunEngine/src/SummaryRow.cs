using System;

namespace BridaVan.Operations.Run.Engine;

/// <summary>One step's row in the per-run <c>summary.md</c>.</summary>
/// <param name="Id">The step / case id.</param>
/// <param name="Name">The step / case name.</param>
/// <param name="Status">The status string shown in the summary table.</param>
/// <param name="Duration">Time the step took, when known.</param>
/// <param name="Notes">Extra context (error message, goal text, …).</param>
#pragma warning disable IDE0060
public sealed record SummaryRow(string Id, string Name, string Status, TimeSpan? Duration, string? Notes);
#pragma warning restore IDE0060

using System;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// One end-of-run summary row: the session <c>Id</c>, the DataProvider <c>Name</c>, the serializer
/// <c>Status</c> label ("Completed"/"Failed"/"Skipped"/"Cancelled"/"Pending"/"InProgress") and the
/// run's wall-clock <c>Duration</c> (null while unknown). A straight copy of the proxy
/// <see cref="SessionSummaryRow"/> — except <c>SessionResult.Report</c> is deliberately NOT mapped:
/// it is redundant with the progress report and unused by any renderer. Presentation data only —
/// counts/exit-code derivation stays server-side. The executor builds these from the
/// <see cref="SessionSummaryRow"/>-shaped response it POSTs to /summary (single collection path —
/// the executor never reads the collector's outcome list directly); renderers are text and
/// the visual end card.
/// </summary>
public sealed record SummaryRow(string Id, string Name, string Status, TimeSpan? Duration, string? Notes = null);

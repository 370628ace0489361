namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Progress of a report file, from None through Queued and Writing to Ready or Failed.
/// </summary>
public enum ExecutionReportState
{
  None,
  Queued,
  Writing,
  Ready,
  Failed
}

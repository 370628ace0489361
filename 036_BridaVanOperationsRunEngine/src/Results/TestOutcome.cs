namespace BridaVan.Operations.Run.Engine.Results;

/// <summary>
/// Pending and Running are in-progress states; the others are final and are counted in
/// RunCompleted.
/// </summary>
public enum TestOutcome
{
  Pending,
  Running,
  Passed,
  Warning,
  Failed,
  Broken,
  Blocked,
  Skipped,
  Stopped
}

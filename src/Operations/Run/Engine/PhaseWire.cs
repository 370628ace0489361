namespace BridaVan.Operations.Run.Engine;

public static class PhaseWire
{
    /// <summary>
    /// Any kind other than Setup or Teardown is written as "test".
    /// </summary>
    public static string Of(PhaseKind kind) => kind switch
    {
        PhaseKind.Setup => "setup",
        PhaseKind.Teardown => "teardown",
        _ => "test",
    };

    /// <summary>
    /// Any status other than Pass, Fail or Skipped is written as "blocked", so a new status value
    /// shows as blocked until mapped.
    /// </summary>
    public static string Of(PhaseStatus status) => status switch
    {
        PhaseStatus.Pass => "pass",
        PhaseStatus.Fail => "fail",
        PhaseStatus.Skipped => "skipped",
        _ => "blocked",
    };
}

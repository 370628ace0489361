namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// Total is passed in, not summed, so it need not equal the listed outcome counts.
/// </summary>
public sealed record RunReportCounts(int Pass, int Fail, int Broken, int Total)
{
    public int Warning { get; init; }
    public int Skipped { get; init; }
    public int Unclear { get; init; }
    public int Blocked { get; init; }
}

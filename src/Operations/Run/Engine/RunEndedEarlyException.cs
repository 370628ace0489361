namespace BridaVan.Operations.Run.Engine;

/// <summary>The failure recorded for a walk that ended short without an exception of its own: it names the end.</summary>
public sealed partial class RunEndedEarlyException
{
    public RunEndedEarlyException(RunEnd end) : base($"The run ended early ({end}).") => End = end;
}

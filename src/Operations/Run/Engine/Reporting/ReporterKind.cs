namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Says whether a reporter runs by default or only when asked for.
/// </summary>
public enum ReporterKind
{
    Default,
    Optional
}

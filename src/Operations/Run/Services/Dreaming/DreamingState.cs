namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// Idle, then Analyzing, ending in ResultsReady or Failed.
/// </summary>
public enum DreamingState
{
    Idle,
    Analyzing,
    ResultsReady,
    Failed,
}

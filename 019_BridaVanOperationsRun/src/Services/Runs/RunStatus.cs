namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// States a Run passes through.
/// </summary>
public enum RunStatus
{
    Pending,
    Starting,
    Running,
    Completed,
    Failed,
    Rejected,
    Canceled,
}

namespace BridaVan.Extending;

/// Timing seam for the bundle-load path, so load stages can be reported without
/// Extending taking a host dependency.
public interface ILoadStages
{
    void Start(string subject);
    /// <summary>
    /// Closes the stage begun by Start with the same subject, reporting its duration and outcome.
    /// </summary>
    void End(string subject, TimeSpan took, bool succeeded);
}

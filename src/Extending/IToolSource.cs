namespace BridaVan.Extending;

/// Where agent tools come from. A name for the stage indicator plus the one load method.
public interface IToolSource
{
    /// Stage-indicator name shown in the progress readout.
    string StageName(ExtendingContext project);

    /// <summary>
    /// Loads this source's tools for the request. Without a token, the load cannot be cancelled.
    /// </summary>
    Task<LoadedTools> LoadAsync(ToolSourceRequest request, CancellationToken cancellationToken = default);
}

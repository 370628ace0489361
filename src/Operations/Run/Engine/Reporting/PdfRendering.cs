namespace BridaVan.Operations.Run.Engine.Reporting;

public interface IPdfBrowserInstaller
{
    Task InstallAsync(CancellationToken cancellationToken = default);
}

public interface IPdfRenderer
{
    Task<byte[]> RenderAsync(string html, CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts pages for several documents in one call, returning one count per input document.
    /// </summary>
    Task<IReadOnlyList<int>> CountPagesAsync(IReadOnlyList<string> documents, CancellationToken cancellationToken = default);
}

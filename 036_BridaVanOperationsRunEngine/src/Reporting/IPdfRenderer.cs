namespace BridaVan.Operations.Run.Engine.Reporting;

public interface IPdfRenderer
{
  Task<byte[]> RenderAsync(string html, CancellationToken cancellationToken = default);

  /// <summary>
  /// Returns one page count for each input document, in the same order.
  /// </summary>
  Task<IReadOnlyList<int>> CountPagesAsync(IReadOnlyList<string> documents, CancellationToken cancellationToken = default);
}

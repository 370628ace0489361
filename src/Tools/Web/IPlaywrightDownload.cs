namespace BridaVan.Tools.Web;

/// <summary>
/// Abstracts a Playwright download.
/// </summary>
public interface IPlaywrightDownload
{
    /// <summary>
    /// Filename the page suggested; SaveAsAsync chooses the actual path.
    /// </summary>
    string SuggestedFilename { get; }
    Task SaveAsAsync(string path);
}

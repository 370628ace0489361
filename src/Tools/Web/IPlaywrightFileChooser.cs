namespace BridaVan.Tools.Web;

/// <summary>
/// Abstracts a Playwright file chooser.
/// </summary>
internal interface IPlaywrightFileChooser
{
    /// <summary>
    /// True when the chooser accepts more than one file at once.
    /// </summary>
    bool IsMultiple { get; }
    /// <summary>
    /// Returns the accept filter, or null when there is none.
    /// </summary>
    Task<string?> GetAcceptAsync();
    Task SetFilesAsync(IReadOnlyList<string> paths);
}

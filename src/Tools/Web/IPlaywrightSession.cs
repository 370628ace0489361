namespace BridaVan.Tools.Web;

/// <summary>
/// Abstraction over the Playwright browser session owned by
/// <see cref="WebTargetInitializer"/>. Lets unit tests swap in a fake so they never
/// launch a real browser.
/// </summary>
internal interface IPlaywrightSession : IAsyncDisposable
{
    /// <summary>
    /// The session owns this page, so disposing the session also ends the page.
    /// </summary>
    IPlaywrightPage Page { get; }
}

using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Tools.Web;

namespace BridaVan.Devices.Drivers.Playwright;

/// <summary>
///     Sibling-read ledger of a web browser: <c>Browser.IsReady</c>, plus the current page as
///     <c>Browser.Url</c> / <c>Browser.Title</c> — step params can branch on where the browser
///     stands, not just on whether it is open.
/// </summary>
public sealed record WebBrowserDriverStatus(bool IsConnected, string? Browser, string? Url, string? Title) : IDriverStatus
{
    /// <summary>
    /// Readiness is connection alone; a connected browser whose url or title could not be read
    /// still counts as ready.
    /// </summary>
    public bool IsReady => IsConnected;
}

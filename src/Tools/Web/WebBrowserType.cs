namespace BridaVan.Tools.Web;

/// <summary>
/// Browser engine that Playwright launches for the web target.
/// </summary>
public enum WebBrowserType
{
    Chromium,
    Firefox,
    Webkit,
}

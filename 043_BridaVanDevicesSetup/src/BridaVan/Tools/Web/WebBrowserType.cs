namespace BridaVan.Tools.Web;

/// <summary>
/// Names the browser engine family to drive.
/// </summary>
public enum WebBrowserType
{
    Chromium,
    Firefox,
    Webkit
}

using BridaVan.Tools.Web;

namespace BridaVan;

/// <summary>
/// Options for a <see cref="WebAgent"/>.
/// </summary>
public sealed class WebAgentOptions : AgentOptions
{
    /// <summary>The browser to drive.</summary>
    public WebBrowserType BrowserType { get; set; }

    /// <summary>Whether to run headless; defaults to visible.</summary>
    public bool Headless { get; set; }

    /// <summary>Delay between Playwright interactions in milliseconds; defaults to zero.</summary>
    public int SlowMo { get; set; }

    /// <summary>The browser viewport.</summary>
    public WebViewportSize? Viewport { get; set; }

    /// <summary>Whether to install browser OS dependencies before launch.</summary>
    public bool InstallDependencies { get; set; }

    /// <summary>Whether to install Playwright browser binaries before launch.</summary>
    public bool InstallBrowser { get; set; } = true;

    /// <summary>The Playwright browser download directory.</summary>
    public string? DownloadDir { get; set; }

    /// <summary>A custom agent OS; overrides browser options.</summary>
    public IWebAgentOs? AgentOs { get; set; }
}

namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// The kind string must match Kind so polymorphic JSON resolves this record.
/// </summary>
[SpecKind(Kind)]
public sealed record WebClientSpec
    : ClientSpec
{
    /// <summary>Polymorphic discriminator, per the kind registry.</summary>
    public const string Kind = "web";

    /// <summary>The connect timeout applied when <see cref="ClientSpec.ConnectTimeoutMs"/> is null.</summary>
    const int DefaultConnectMinutes = 10;

    /// <summary>
    /// Static and shared across all instances, so one 1280x800 value serves every spec that lacks a
    /// size.
    /// </summary>
    public static readonly PixelSize DefaultWindowSize = new PixelSize(1280, 800);

    /// <summary>
    /// WindowSize stays null unless given; callers fall back to DefaultWindowSize themselves.
    /// </summary>
    public WebClientSpec(
        string Browser = "chromium",
        bool Headless = false,
        string? DownloadDirectory = null,
        string? StartUrl = null,
        PixelSize? WindowSize = null)
    {
        browser = Browser;
        headless = Headless;
        downloadDirectory = DownloadDirectory;
        startUrl = StartUrl;
        windowSize = WindowSize;
    }

    readonly string browser;
    readonly bool headless;
    readonly string? downloadDirectory;
    readonly string? startUrl;
    readonly PixelSize? windowSize;

    /// <summary>Name of the browser to drive.</summary>
    public string Browser
    {
        get => browser;
        init => browser = value;
    }

    /// <summary>When set, runs the browser without a visible window.</summary>
    public bool Headless
    {
        get => headless;
        init => headless = value;
    }

    /// <summary>Where downloads land; optional.</summary>
    public string? DownloadDirectory
    {
        get => downloadDirectory;
        init => downloadDirectory = value;
    }

    /// <summary>The page to open first; optional.</summary>
    public string? StartUrl
    {
        get => startUrl;
        init => startUrl = value;
    }

    /// <summary>Size of the browser window, if set.</summary>
    public PixelSize? WindowSize
    {
        get => windowSize;
        init => windowSize = value;
    }

    /// <summary>
    /// Ten minutes, the longest of the client defaults, used only when ConnectTimeoutMs is null.
    /// </summary>
    protected sealed override TimeSpan DefaultConnectTimeout
        => TimeSpan.FromMinutes(DefaultConnectMinutes);

    /// <summary>True when the browser is Chromium, the only one that takes a window size.</summary>
    public static bool TakesWindowSize(string browser)
        => browser == "chromium";

    /// <summary>
    /// Order matches the constructor, so positional patterns line up with its parameters.
    /// </summary>
    public void Deconstruct(out string Browser, out bool Headless, out string? DownloadDirectory, out string? StartUrl, out PixelSize? WindowSize)
    {
        Browser = this.Browser;
        Headless = this.Headless;
        DownloadDirectory = this.DownloadDirectory;
        StartUrl = this.StartUrl;
        WindowSize = this.WindowSize;
    }
}

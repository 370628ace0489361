using System.Linq;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Tools.Web;

namespace BridaVan.Devices.Setup.Browser;

/// <summary>
/// One Playwright browser build — the engine a device's <c>browser</c> names.
///
/// A first connect downloads the build on demand; this setup is the same download named up
/// front, so an author installs it before a run rather than mid-connect. There is one
/// instance per engine, because the build is per engine: naming <c>chromium</c> says nothing
/// about <c>webkit</c>.
/// </summary>
/// <remarks>
/// <para>
/// The browser is a property of the device, so this setup is offered per device, not once
/// for the host.
/// </para>
/// </remarks>
public sealed class BrowserSetup : SetupBase
{
    private readonly WebBrowserType _engine;
    private readonly Func<WebBrowserType, CancellationToken, Task<bool>> _isInstalled;
    private readonly Func<WebBrowserType, CancellationToken, Task> _install;

    /// <param name="engine">Which build this setup is about.</param>
    /// <param name="isInstalled">
    /// Whether <paramref name="engine"/>'s build is in the cache. Seam — a test supplies a fixture.
    /// </param>
    /// <param name="install">
    /// Downloads <paramref name="engine"/>'s build. Seam — a test supplies a fixture.
    /// </param>
    public BrowserSetup(
        WebBrowserType engine,
        Func<WebBrowserType, CancellationToken, Task<bool>>? isInstalled = null,
        Func<WebBrowserType, CancellationToken, Task>? install = null)
        : base(
            IdOf(engine),
            DisplayName(engine) + " browser",
            purpose: "The " + DisplayName(engine) + " build Playwright runs a web test in, " +
                         "when a device names this engine.")
    {
        _engine = engine;
        // Null seams fall back to Playwright's own cache check and download, so the real behaviour
        // needs no arguments.
        _isInstalled = isInstalled ?? PlaywrightBrowsers.IsInstalledAsync;
        _install = install ?? PlaywrightBrowsers.InstallAsync;
        // The operation id is "install" for every engine; RunAsync compares against it to decide
        // what to run.
        Install = new SetupOperation(
            "install",
            Label: $"Download the {engine} browser",
            Blurb: $"Downloads the {engine} build Playwright drives into its own cache on this computer.",
            Icon: "download", IsDestructive: false, RequiresConsent: false);
    }

    /// <summary>Which browser build this setup downloads.</summary>
    public WebBrowserType Engine => _engine;

    /// <summary>The setup id for <paramref name="engine"/>'s build.</summary>
    public static string IdOf(WebBrowserType engine) => "browser:" + engine.ToString().ToLowerInvariant();

    /// <summary>
    /// Which engine a device names, when it names one that means something.
    /// </summary>
    /// <remarks>
    /// Matching is case-insensitive on the engine's name: <c>chromium</c>, <c>firefox</c> or
    /// <c>webkit</c>. Anything else — the name of a browser that is already on the author's
    /// computer (<c>chrome</c>, <c>msedge</c>) — is not one of Playwright's builds, and there is
    /// nothing for this setup to install.
    /// </remarks>
    public static WebBrowserType? EngineOf(string browser) =>
        Enum.TryParse<WebBrowserType>(browser, ignoreCase: true, out var engine) ? engine : null;

    /// <summary>
    /// Only Webkit needs different casing; every other engine shows its enum name unchanged.
    /// </summary>
    private static string DisplayName(WebBrowserType engine) =>
        engine == WebBrowserType.Webkit ? "WebKit" : engine.ToString();

    /// <summary>
    /// Every engine Playwright can drive, one setup each — for a host resolving more than one
    /// browser's prerequisites without knowing which it needs.
    /// </summary>
    public static IReadOnlyList<BrowserSetup> ForEveryEngine() =>
        [.. Enum.GetValues<WebBrowserType>().Select(engine => new BrowserSetup(engine))];

    /// <summary>Downloads this engine's browser build — into Playwright's cache.</summary>
    public SetupOperation Install { get; }

    protected override async Task<IReadOnlyList<Prerequisite>> ReadPrerequisitesAsync(
        CancellationToken cancellationToken)
    {
        var title = $"Download the {_engine} browser";
        // Each read queries the cache again, so a download made outside this setup shows up on the
        // next read.
        var installed = await _isInstalled(_engine, cancellationToken);
        return
        [
            new Prerequisite(
                title,
                installed,
                PrerequisiteKind.Environment,
                "The browser build Playwright drives. A first connect downloads it too, and then waits for it.",
                Command: null,
                Installable: true),
        ];
    }

    /// <summary>
    /// The install is offered only while the status is Missing; once the build is cached, nothing
    /// is offered.
    /// </summary>
    protected override IReadOnlyList<SetupOperation> Offered => Status is SetupStatus.Missing
        ? [Install]
        : [];

    protected override async Task RunAsync(
        SetupOperation operation,
        IProgress<SetupProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Install is the only operation this setup declares, so any other id is a dispatch error,
        // not a silent no-op.
        if (operation.Id != Install.Id)
        {
            throw new NotSupportedException($"'{operation.Id}' is declared by {SetupId}, and no dispatch handles it.");
        }

        progress?.Report(new SetupProgress($"Downloading the {_engine} browser…"));
        await _install(_engine, cancellationToken);
    }
}

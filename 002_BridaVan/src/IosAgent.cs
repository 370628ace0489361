using BridaVan.Imaging;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Prompts;
using BridaVan.Tools;
using BridaVan.Tools.Computer;
using BridaVan.Tools.Ios;
using Microsoft.Extensions.Logging;

namespace BridaVan;

/// <summary>
/// Autonomous agent for controlling an iOS device or simulator via idb.
/// </summary>
/// <example>
/// <code>
/// var agent = new IosAgent(new IosAgentOptions
/// {
///     ModelName = "claude-sonnet-4-5-20250929",
///     Provider = VlmProviderType.BridaVan,
///     ApiKey = "your-api-key",
///     Host = "localhost",  // optional: idb_companion host (default from IDB_HOST or "localhost")
///     Port = 10882,        // optional: idb_companion gRPC port (default from IDB_TARGET_PORT or 10882)
/// });
///
/// // Autonomous
/// const string schemaJson = """{"type":"object","properties":{"success":{"type":"boolean"}}}""";
/// var result = await agent.ActAsync("Open the Settings app and enable WiFi");
/// var data = await agent.ActAsync("Count the items", JsonSerializer.Deserialize&lt;JsonElement&gt;(schemaJson));
///
/// // Direct OS access
/// await agent.TapAsync(460, 668);
///
/// </code>
/// </example>
public sealed class IosAgent : AgentBase
{
    /// <summary>
    /// Direct user-facing methods use this raw OS, so their coordinates and screenshots are native
    /// device pixels with no projection or scaling.
    /// </summary>
    private readonly IIosAgentOs _rawAgentOs;
    /// <summary>
    /// Scaling facade shared with the default tools and the base adapter; model output is mapped
    /// through it.
    /// </summary>
    private readonly IosAgentOsFacade _facade;

    /// <summary>
    /// The constructor chains through the static Prepare because the base call needs the adapter
    /// built from the facade, which needs the core created first.
    /// </summary>
    public IosAgent(IosAgentOptions? options = null)
        : this(Prepare(options ?? new IosAgentOptions()))
    {
    }

    private IosAgent(
        (PreparedAgentCore Core, IIosAgentOs RawAgentOs, IosAgentOsFacade Facade) prepared)
        : base(new IosAgentOsAdapter(prepared.Facade), prepared.Core)
    {
        _rawAgentOs = prepared.RawAgentOs;
        _facade = prepared.Facade;
    }

    private static (PreparedAgentCore Core, IIosAgentOs RawAgentOs, IosAgentOsFacade Facade) Prepare(
        IosAgentOptions options)
    {
        // Thinking is disabled and temperature pinned to 0 only for models that accept these
        // settings. Otherwise null leaves the provider defaults.
        var core = AgentBootstrap.Create(options, provider => new ActOptions
        {
            System = DefaultPrompts.CreateIosAgentPrompt(),
            Thinking = ThinkingDefaults.SupportsDisabledThinking(provider.ModelId) ? ThinkingConfig.Disabled : null,
            Temperature = ThinkingDefaults.AcceptsSamplingParams(provider.ModelId) ? 0f : null,
        });

        // A supplied IIosAgentOs takes precedence; otherwise an idb client is built for the given
        // host and port.
        var rawAgentOs = options.AgentOs
            ?? new IdbIosAgentOs(
                options.Host,
                options.Port,
                core.Reporter,
                options.LoggerFactory?.CreateLogger<IdbIosAgentOs>());

        var facade = new IosAgentOsFacade(rawAgentOs, core.VlmProvider.CoordinateSpace, core.VlmProvider.ImageScaler);

        // The same facade instance goes into the base adapter and into _facade, so tools and base
        // share one object.
        return (core, rawAgentOs, facade);
    }

    /// <summary>
    /// Tools get the facade, so model coordinates are projected into device space.
    /// </summary>
    protected override IReadOnlyList<Tool> CreateDefaultTools() => IosToolFactory.CreateDefaultTools(_facade);

    protected override ActSystemPrompt CreateDefaultSystemPrompt()
    {
        return DefaultPrompts.CreateIosAgentPrompt();
    }

    // --- User-facing OS actions ---

    public Task TapAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        Reporter.AddMessage("User", $"tap at ({x}, {y})");
        return _rawAgentOs.TapAsync(x, y, cancellationToken);
    }

    public Task TypeAsync(string text, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(text);
        // The log gets the redacted text and the device gets the resolved text, so resolved
        // secrets never reach the reporter.
        Reporter.AddMessage("User", $"type: \"{RedactSecrets(text)}\"");
        return _rawAgentOs.TypeAsync(ResolveSecrets(text), cancellationToken);
    }

    public Task SwipeAsync(
        int x1, int y1,
        int x2, int y2,
        int durationInMs = 1000,
        CancellationToken cancellationToken = default)
    {
        Reporter.AddMessage("User",
            $"swipe(x1={x1}, y1={y1}, x2={x2}, y2={y2}, duration_in_ms={durationInMs})");
        return _rawAgentOs.SwipeAsync(x1, y1, x2, y2, durationInMs, cancellationToken);
    }

    public Task ButtonTapAsync(IosButton button, CancellationToken cancellationToken = default)
    {
        Reporter.AddMessage("User", $"button_tap({button})");
        return _rawAgentOs.ButtonTapAsync(button, cancellationToken);
    }

    public Task KeyTapAsync(ulong keycode, CancellationToken cancellationToken = default)
    {
        // Key taps go unreported, unlike most direct actions; the keycode is passed through
        // unchanged.
        return _rawAgentOs.KeyTapAsync(keycode, cancellationToken);
    }

    public Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.ScreenshotAsync(cancellationToken);
    }

    /// <summary>
    /// Opens the given URL (or registered URL scheme) on the target.
    /// </summary>
    public Task OpenUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        Reporter.AddMessage("User", $"open_url('{url}')");
        return _rawAgentOs.OpenUrlAsync(url, cancellationToken);
    }

    /// <summary>
    /// Launches the app identified by the bundle id, optionally passing process arguments.
    /// </summary>
    public Task LaunchAppAsync(string bundleId, IReadOnlyList<string>? args = null,
        CancellationToken cancellationToken = default)
    {
        Reporter.AddMessage("User", $"launch_app('{bundleId}')");
        // Only the bundle id is logged; launch arguments are passed on but not reported.
        return _rawAgentOs.LaunchAppAsync(bundleId, args, cancellationToken);
    }

    public Task TerminateAppAsync(string bundleId, CancellationToken cancellationToken = default)
    {
        Reporter.AddMessage("User", $"terminate_app('{bundleId}')");
        return _rawAgentOs.TerminateAppAsync(bundleId, cancellationToken);
    }

    public Task<IosTargetInfo> GetTargetInfoAsync(CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.GetTargetInfoAsync(cancellationToken);
    }
}

using BridaVan.Imaging;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Prompts;
using BridaVan.Tools;
using BridaVan.Tools.Android;
using BridaVan.Tools.Computer;
using Microsoft.Extensions.Logging;

namespace BridaVan;

/// <summary>
/// Autonomous agent for controlling an Android device via ADB.
/// </summary>
/// <example>
/// <code>
/// var agent = new AndroidAgent(new AndroidAgentOptions
/// {
///     ModelName = "claude-sonnet-4-5-20250929",
///     Provider = VlmProviderType.BridaVan,
///     ApiKey = "your-api-key",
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
public sealed class AndroidAgent : AgentBase
{
    /// <summary>
    /// Direct user-facing methods use this raw OS, so their coordinates and screenshots are native
    /// device pixels with no projection or scaling.
    /// </summary>
    private readonly IAndroidAgentOs _rawAgentOs;
    /// <summary>
    /// Scaling facade shared with the default tools and the base adapter; model output is mapped
    /// through it.
    /// </summary>
    private readonly AndroidAgentOsFacade _facade;

    /// <summary>
    /// The constructor chains through the static Prepare because the base call needs the adapter,
    /// and the adapter needs the facade, which needs the core. Nothing can be built in the body
    /// before base(...) runs.
    /// </summary>
    public AndroidAgent(AndroidAgentOptions? options = null)
        : this(Prepare(options ?? new AndroidAgentOptions()))
    {
    }

    private AndroidAgent(
        (PreparedAgentCore Core, IAndroidAgentOs RawAgentOs, AndroidAgentOsFacade Facade) prepared)
        : base(new AndroidAgentOsAdapter(prepared.Facade), prepared.Core)
    {
        _rawAgentOs = prepared.RawAgentOs;
        _facade = prepared.Facade;
    }

    private static (PreparedAgentCore Core, IAndroidAgentOs RawAgentOs, AndroidAgentOsFacade Facade) Prepare(
        AndroidAgentOptions options)
    {
        // Thinking is disabled and temperature pinned to 0 only for models that accept these
        // settings. Otherwise null leaves the provider defaults.
        var core = AgentBootstrap.Create(options, provider => new ActOptions
        {
            System = DefaultPrompts.CreateAndroidAgentPrompt(),
            Thinking = ThinkingDefaults.SupportsDisabledThinking(provider.ModelId) ? ThinkingConfig.Disabled : null,
            Temperature = ThinkingDefaults.AcceptsSamplingParams(provider.ModelId) ? 0f : null,
        });

        // The user may supply a custom IAndroidAgentOs; otherwise use the ADB default.
        var rawAgentOs = options.AgentOs
            ?? new AdbAndroidAgentOs(
                options.DeviceSerialNumber,
                options.DeviceIndex,
                core.Reporter,
                options.LoggerFactory?.CreateLogger<AdbAndroidAgentOs>());

        // Wrap raw OS in facade for Action classes (screenshot scaling + coordinate projections).
        var facade = new AndroidAgentOsFacade(rawAgentOs, core.VlmProvider.CoordinateSpace, core.VlmProvider.ImageScaler);

        // The same facade instance goes into the base adapter and into _facade, so tools and base
        // share one object.
        return (core, rawAgentOs, facade);
    }

    /// <summary>
    /// Tools get the facade, not the raw OS, so model coordinates are projected into device space.
    /// </summary>
    protected override IReadOnlyList<Tool> CreateDefaultTools() => AndroidToolFactory.CreateDefaultTools(_facade);

    protected override ActSystemPrompt CreateDefaultSystemPrompt()
    {
        return DefaultPrompts.CreateAndroidAgentPrompt();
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

    public Task KeyTapAsync(AndroidKey key, CancellationToken cancellationToken = default)
    {
        // Key taps go unreported, unlike the other direct actions.
        return _rawAgentOs.KeyTapAsync(key, cancellationToken);
    }

    public Task KeyCombinationAsync(
        IReadOnlyList<AndroidKey> keys,
        int durationInMs = 100,
        CancellationToken cancellationToken = default)
    {
        Reporter.AddMessage("User",
            $"key_combination(keys=[{string.Join(", ", keys)}], duration_in_ms={durationInMs})");
        return _rawAgentOs.KeyCombinationAsync(keys, durationInMs, cancellationToken);
    }

    public Task<string> ShellAsync(
        string command,
        CancellationToken cancellationToken = default)
    {
        // The command is logged verbatim, with no secret resolution or redaction.
        Reporter.AddMessage("User", $"shell(command='{command}')");
        return _rawAgentOs.ShellAsync(command, cancellationToken);
    }

    public Task DragAndDropAsync(
        int x1, int y1,
        int x2, int y2,
        int durationInMs = 1000,
        CancellationToken cancellationToken = default)
    {
        Reporter.AddMessage("User",
            $"drag_and_drop(x1={x1}, y1={y1}, x2={x2}, y2={y2}, duration_in_ms={durationInMs})");
        return _rawAgentOs.DragAndDropAsync(x1, y1, x2, y2, durationInMs, cancellationToken);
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

    public Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.ScreenshotAsync(cancellationToken);
    }

    public Task<IReadOnlyList<string>> GetConnectedDevicesSerialNumbersAsync(CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.GetConnectedDevicesSerialNumbersAsync(cancellationToken);
    }

    public Task SetDeviceBySerialNumberAsync(string deviceSerialNumber, CancellationToken cancellationToken = default)
    {
        Reporter.AddMessage("User", $"set_device_by_serial_number(device_sn='{deviceSerialNumber}')");
        // Unlike the other actions, this goes through the facade, the object the tools and base
        // adapter also hold.
        return _facade.SetDeviceBySerialNumberAsync(deviceSerialNumber, cancellationToken);
    }
}

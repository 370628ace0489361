using BridaVan.Conversations;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Prompts;
using BridaVan.Reporting;
using BridaVan.Tools;
using BridaVan.Tools.BridaVanController;
using BridaVan.Tools.Computer;
using BridaVan.Imaging;
using Microsoft.Extensions.Logging;

namespace BridaVan;

/// <summary>
/// An agent that acts on a remote computer through <see cref="ClickAsync(int, int, MouseButton, int, CancellationToken)"/>,
/// <see cref="TypeAsync(string, CancellationToken)"/>, and friends.
/// </summary>
public sealed class ComputerAgent : AgentBase
{
    private readonly IAgentOs _rawAgentOs;
    private readonly AgentOsFacade _facade;

    /// <summary>
    /// Creates an agent with the given options (see <see cref="ComputerAgentOptions"/>).
    /// </summary>
    public ComputerAgent(ComputerAgentOptions? options = null)
        : this(Prepare(options ?? new ComputerAgentOptions()))
    {
    }

    private ComputerAgent(
        (PreparedAgentCore Core, IAgentOs Raw, AgentOsFacade Facade) prepared)
        : base(prepared.Facade, prepared.Core)
    {
        // Kept apart from the facade so the public methods below pass coordinates straight to the
        // OS, while the model's tools go through the facade's coordinate space and image scaling.
        _rawAgentOs = prepared.Raw;
        _facade = prepared.Facade;
    }

    /// <summary>
    /// Runs before the base constructor, so the OS and facade must be built from options and the
    /// bootstrap result alone, without instance state.
    /// </summary>
    private static (PreparedAgentCore Core, IAgentOs Raw, AgentOsFacade Facade) Prepare(
        ComputerAgentOptions options)
    {
        var core = AgentBootstrap.Create(
            options,
            provider =>
            {
                // Thinking settings come from the chosen provider's model id, so the default act
                // options depend on which VLM was configured.
                var defaults = ThinkingDefaults.ForModel(provider.ModelId);
                return new ActOptions
                {
                    System = DefaultPrompts.CreateComputerAgentPrompt(),
                    Thinking = defaults.Thinking,
                    ProviderOptions = defaults.ProviderOptions,
                };
            });
        // A supplied AgentOs wins outright, and Controller, Display and TargetComputers are then
        // never read.
        var agentOs = options.AgentOs;
        if (agentOs is null)
        {
            // Any target entry switches to the multi-target OS, so an empty list falls back to a
            // single controller client on the given display.
            if (options.TargetComputers.Count > 0)
            {
                agentOs = new MultiComputerTargetAgentOs(
                    core.Reporter,
                    options.Display,
                    [.. options.TargetComputers],
                    options.LoggerFactory?.CreateLogger<MultiComputerTargetAgentOs>());
            }
            else
            {
                agentOs = new BridaVanControllerClient(
                    options.Controller,
                    options.Display,
                    reporter: core.Reporter,
                    server: null,
                    logger: options.LoggerFactory?.CreateLogger<BridaVanControllerClient>());
            }
        }
        // The facade maps between the provider's coordinate space and image scale and the raw OS,
        // so it must be built after the provider is resolved.
        var facade = new AgentOsFacade(
            agentOs,
            core.VlmProvider.CoordinateSpace,
            core.VlmProvider.ImageScaler);
        return (core, agentOs, facade);
    }

    protected override IReadOnlyList<Tools.Tool> CreateDefaultTools()
    {
        // Companion tools are chosen only when the multi-target pool's active target is a
        // companion, and every other case gets the default computer tools.
        if (_rawAgentOs is MultiComputerTargetAgentOs multiOs &&
            multiOs.TargetComputerPool?.Active is CompanionTarget companionTarget)
        {
            return ComputerToolFactory.CreateCompanionTools(
                _facade,
                companionTarget.Companion.Platform,
                companionTarget.SettleDelay);
        }
        return ComputerToolFactory.CreateDefaultTools(_facade);
    }

    protected override ActSystemPrompt CreateDefaultSystemPrompt() =>
        DefaultPrompts.CreateComputerAgentPrompt();

    /// <summary>
    /// Clicks at a point using the server-side native mouse move and click.
    /// </summary>
    public async Task ClickAsync(
        int x,
        int y,
        MouseButton button = MouseButton.Left,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        // The pointer is moved first, because the click itself carries no position and lands
        // wherever the mouse is.
        await _rawAgentOs.MouseMoveAsync(x, y, 500, cancellationToken).ConfigureAwait(false);
        await _rawAgentOs.ClickAsync(button, count, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clicks at the current mouse position.
    /// </summary>
    public Task ClickAsync(
        MouseButton button = MouseButton.Left,
        int count = 1,
        CancellationToken cancellationToken = default) =>
        _rawAgentOs.ClickAsync(button, count, cancellationToken);

    /// <summary>
    /// Double-clicks at a point.
    /// </summary>
    public Task DoubleClickAsync(int x, int y, CancellationToken cancellationToken = default) =>
        ClickAsync(x, y, MouseButton.Left, 2, cancellationToken);

    /// <summary>
    /// Right-clicks at a point.
    /// </summary>
    public Task RightClickAsync(int x, int y, CancellationToken cancellationToken = default) =>
        ClickAsync(x, y, MouseButton.Right, 1, cancellationToken);

    /// <summary>
    /// Moves the mouse to a point.
    /// </summary>
    public Task MouseMoveAsync(int x, int y, CancellationToken cancellationToken = default) =>
        _rawAgentOs.MouseMoveAsync(x, y, 500, cancellationToken);

    /// <summary>
    /// Presses a mouse button.
    /// </summary>
    public Task MouseDownAsync(
        MouseButton button = MouseButton.Left,
        CancellationToken cancellationToken = default) =>
        _rawAgentOs.MouseDownAsync(button, cancellationToken);

    /// <summary>
    /// Releases a mouse button.
    /// </summary>
    public Task MouseUpAsync(
        MouseButton button = MouseButton.Left,
        CancellationToken cancellationToken = default) =>
        _rawAgentOs.MouseUpAsync(button, cancellationToken);

    /// <summary>
    /// Scrolls the mouse wheel.
    /// </summary>
    public Task ScrollAsync(int dx, int dy, CancellationToken cancellationToken = default) =>
        _rawAgentOs.MouseScrollAsync(dx, dy, cancellationToken);

    /// <summary>
    /// Gets the current mouse position.
    /// </summary>
    public Task<Point> GetMousePositionAsync(CancellationToken cancellationToken = default) =>
        _rawAgentOs.GetMousePositionAsync(cancellationToken);

    /// <summary>
    /// Types text, with secret placeholders replaced by their values.
    /// </summary>
    public Task TypeAsync(string text, CancellationToken cancellationToken = default) =>
        _rawAgentOs.TypeAsync(ResolveSecrets(text), 50, cancellationToken);

    /// <summary>
    /// Taps a key optionally with modifiers.
    /// </summary>
    public Task KeyboardAsync(
        Key key,
        ModifierKeys modifiers = ModifierKeys.None,
        int count = 1,
        CancellationToken cancellationToken = default) =>
        _rawAgentOs.KeyTapAsync(key, modifiers, count, cancellationToken);

    /// <summary>
    /// Presses a key down.
    /// </summary>
    public Task KeyDownAsync(Key key, CancellationToken cancellationToken = default) =>
        _rawAgentOs.KeyDownAsync(key, ModifierKeys.None, cancellationToken);

    /// <summary>
    /// Releases a key.
    /// </summary>
    public Task KeyUpAsync(Key key, CancellationToken cancellationToken = default) =>
        _rawAgentOs.KeyUpAsync(key, ModifierKeys.None, cancellationToken);

    /// <summary>
    /// Captures a screenshot from the selected server-side display.
    /// </summary>
    public Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default) =>
        _rawAgentOs.ScreenshotAsync(cancellationToken);

    /// <summary>
    /// Runs a system command in the server-side session.
    /// </summary>
    public Task RunCommandAsync(
        string command,
        int timeoutMs = 30_000,
        CancellationToken cancellationToken = default) =>
        _rawAgentOs.RunCommandAsync(command, timeoutMs, cancellationToken);

    /// <summary>
    /// Lists displays from the server-side agent.
    /// </summary>
    public Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync(
        CancellationToken cancellationToken = default) =>
        _rawAgentOs.ListDisplaysAsync(cancellationToken);

    /// <summary>
    /// Updates the display used by this agent.
    /// </summary>
    public Task SetDisplayAsync(int display, CancellationToken cancellationToken = default) =>
        _facade.SetDisplayAsync(display, cancellationToken);
}

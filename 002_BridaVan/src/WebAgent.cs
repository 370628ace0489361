using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Prompts;
using BridaVan.Reporting;
using BridaVan.Tools;
using BridaVan.Tools.Computer;
using BridaVan.Tools.Web;
using Microsoft.Extensions.Logging;

namespace BridaVan;

/// <summary>
/// Public agent for browser automation. Combines the raw computer-use action
/// layer ([BridaVan.Tools.Web.IWebAgentOs]) with LLM-driven planning, reporting
/// and the higher-level browser verbs.
/// </summary>
public sealed class WebAgent : AgentBase
{
    /// <summary>
    /// Raw layer used by the direct verbs below; its coordinates are not rescaled, unlike the
    /// facade handed to the base class and the tools.
    /// </summary>
    private readonly IWebAgentOs _rawAgentOs;
    private readonly PlaywrightAgentOsFacade _facade;
    private readonly string _downloadDir;

    /// <summary>
    /// Options are resolved once in Prepare so the facade, core and download directory are built
    /// together before the base constructor runs, which needs the facade.
    /// </summary>
    public WebAgent(WebAgentOptions? options = null)
        : this(Prepare(options ?? new WebAgentOptions()))
    {
    }

    /// <summary>
    /// Takes the tuple from Prepare because a constructor initializer cannot hold locals; this lets
    /// one prepared instance feed both base() and the fields.
    /// </summary>
    private WebAgent((PreparedAgentCore Core, IWebAgentOs RawAgentOs, PlaywrightAgentOsFacade Facade, string DownloadDir) prepared)
        : base(prepared.Facade, prepared.Core)
    {
        _rawAgentOs = prepared.RawAgentOs;
        _facade = prepared.Facade;
        _downloadDir = prepared.DownloadDir;
    }

    /// <summary>
    /// Builds the core first because the raw Playwright layer needs its reporter and the facade
    /// needs the provider's coordinate space and image scaler.
    /// </summary>
    private static (
        PreparedAgentCore,
        IWebAgentOs,
        PlaywrightAgentOsFacade,
        string) Prepare(WebAgentOptions options)
    {
        // An explicit DownloadDir wins; otherwise a supplied AgentOs's own directory is used so
        // the prompt names where files actually land. May be null.
        var downloadDir = options.DownloadDir ?? options.AgentOs?.DownloadDirectory;
        var core = AgentBootstrap.Create(
            options,
            provider =>
            {
                // Thinking settings depend on the chosen model, so they are picked inside the
                // callback once the provider is known.
                var thinking = ThinkingDefaults.ForModel(provider.ModelId);
                return new ActOptions
                {
                    System = DefaultPrompts.CreateWebAgentPrompt(downloadDir: downloadDir),
                    Thinking = thinking.Thinking,
                    ProviderOptions = thinking.ProviderOptions
                };
            });

        // A caller-supplied AgentOs replaces Playwright entirely; the browser, viewport and
        // install options below then have no effect.
        var rawAgentOs = options.AgentOs ?? new PlaywrightAgentOs(
            core.Reporter,
            options.BrowserType,
            options.Headless,
            options.Viewport,
            options.SlowMo,
            options.InstallBrowser,
            options.InstallDependencies,
            options.DownloadDir,
            options.LoggerFactory?.CreateLogger<PlaywrightAgentOs>());

        // The facade translates between the model's coordinate space and the real screen, so tools
        // driven by the model go through it rather than the raw layer.
        var facade = new PlaywrightAgentOsFacade(
            rawAgentOs,
            core.VlmProvider.CoordinateSpace,
            core.VlmProvider.ImageScaler);
        return (core, rawAgentOs, facade, downloadDir);
    }

    /// <summary>The action layer the agent uses (coordinates normalized to the LLM space).</summary>
    public IWebAgentOs ActAgentOs => _facade;

    /// <inheritdoc />
    protected override IReadOnlyList<Tool> CreateDefaultTools()
    {
        // Tools get the facade so model-produced coordinates are mapped before reaching the
        // browser.
        return WebToolFactory.CreateDefaultTools(_facade);
    }

    /// <inheritdoc />
    protected override Messages.ActSystemPrompt CreateDefaultSystemPrompt()
    {
        // Uses the same download directory as the prompt built in Prepare so both prompts agree.
        return DefaultPrompts.CreateWebAgentPrompt(downloadDir: _downloadDir);
    }

    /// <summary>
    /// Navigates to <paramref name="url"/> in one step.
    /// </summary>
    public Task GotoAsync(string url, CancellationToken cancellationToken = default)
    {
        // Rejects null and empty URLs before anything reaches the browser.
        ArgumentException.ThrowIfNullOrEmpty(url);
        return _rawAgentOs.GotoAsync(url, cancellationToken);
    }

    /// <summary>
    /// Navigates back in the browser history. Native Playwright shortcut that
    /// skips screenshot → LLM → tool round-trip the LLM-driven path would take.
    /// </summary>
    public Task BackAsync(CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.BackAsync(cancellationToken);
    }

    /// <summary>
    /// Navigates forward in the browser history. Native Playwright shortcut
    /// that skips screenshot → LLM → tool round-trip the LLM-driven path
    /// would take.
    /// </summary>
    public Task ForwardAsync(CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.ForwardAsync(cancellationToken);
    }

    /// <summary>Lightweight native read of the current document title.</summary>
    public Task<string> GetPageTitleAsync(CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.GetPageTitleAsync(cancellationToken);
    }

    /// <summary>Lightweight native read of the current document URL.</summary>
    public Task<string> GetPageUrlAsync(CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.GetPageUrlAsync(cancellationToken);
    }

    /// <summary>
    /// Returns whatever the raw layer reports as completed downloads; waits are bounded only by the
    /// cancellation token given here.
    /// </summary>
    public Task<IReadOnlyList<string>> WaitUntilDownloadsCompleteAsync(
        CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.WaitUntilDownloadsCompleteAsync(cancellationToken);
    }

    /// <summary>
    /// Moves cursor to the screen location (normalized to agent view size) and performs
    /// <paramref name="count"/> clicks with the specified mouse button.
    /// </summary>
    public async Task ClickAsync(int x, int y, MouseButton button = MouseButton.Left, int count = 1, CancellationToken cancellationToken = default)
    {
        // Moves first so the click lands at (x, y); the fixed 500 is passed as the move's duration
        // argument.
        await _rawAgentOs.MouseMoveAsync(x, y, 500, cancellationToken).ConfigureAwait(false);
        // Clicks at the cursor position the preceding move established; running the two
        // concurrently would click at the old position.
        await _rawAgentOs.ClickAsync(button, count, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Performs a mouse click at the current cursor location.</summary>
    public Task ClickAsync(MouseButton button = MouseButton.Left, int count = 1, CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.ClickAsync(button, count, cancellationToken);
    }

    /// <summary>
    /// Moves cursor to the screen location and performs a left double click.
    /// </summary>
    public Task DoubleClickAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        // Double click is the normal click path with count 2, so it also moves the cursor first.
        return ClickAsync(x, y, MouseButton.Left, 2, cancellationToken);
    }

    /// <summary>
    /// Moves cursor to the screen location and performs a right click.
    /// </summary>
    public Task RightClickAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        return ClickAsync(x, y, MouseButton.Right, 1, cancellationToken);
    }

    /// <summary>
    /// Moves cursor to the specified screen location (normalized to agent view size).
    /// </summary>
    public Task MouseMoveAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.MouseMoveAsync(x, y, 500, cancellationToken);
    }

    /// <summary>
    /// Presses and holds the specified mouse button at the current cursor location.
    /// Typically preceded by a <see cref="MouseMoveAsync"/> call to position the cursor.
    /// </summary>
    public Task MouseDownAsync(MouseButton button = MouseButton.Left, CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.MouseDownAsync(button, cancellationToken);
    }

    /// <summary>
    /// Releases the specified mouse button at the current cursor location.
    /// Typically preceded by a <see cref="MouseDownAsync"/> call.
    /// </summary>
    public Task MouseUpAsync(MouseButton button = MouseButton.Left, CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.MouseUpAsync(button, cancellationToken);
    }

    /// <summary>
    /// Scrolls by the given horizontal and vertical distance at the current cursor location.
    /// </summary>
    public Task ScrollAsync(int dx, int dy, CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.MouseScrollAsync(dx, dy, cancellationToken);
    }

    /// <summary>
    /// Types the provided text. Keyboard text entry usually targets the focused input field, so click a text input first.
    /// </summary>
    public Task TypeAsync(string text, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(text);
        // Secrets are resolved only here, right before typing, so placeholders rather than the
        // real values appear in the caller's text; 50 is the per-key delay argument.
        return _rawAgentOs.TypeAsync(ResolveSecrets(text), 50, cancellationToken);
    }

    /// <summary>
    /// Presses a single key, optionally with keyboard modifiers.
    /// </summary>
    public Task KeyboardAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, int count = 1, CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.KeyTapAsync(key, modifiers, count, cancellationToken);
    }

    /// <summary>Presses and holds the specified key. Use <see cref="KeyUpAsync"/> to release.</summary>
    public Task KeyDownAsync(Key key, CancellationToken cancellationToken = default)
    {
        // Modifiers are always None for single-key down/up; combinations go through KeyboardAsync.
        return _rawAgentOs.KeyDownAsync(key, ModifierKeys.None, cancellationToken);
    }

    /// <summary>Releases the specified key.</summary>
    public Task KeyUpAsync(Key key, CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.KeyUpAsync(key, ModifierKeys.None, cancellationToken);
    }

    /// <summary>
    /// Captures the current screen and returns its dimensions and a lazily-loadable image.
    /// </summary>
    public Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        return _rawAgentOs.ScreenshotAsync(cancellationToken);
    }
}

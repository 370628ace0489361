using BridaVan.Models;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Bridge binding the platform-specific <see cref="IIosAgentOs" /> to the
/// platform-agnostic <see cref="IAgentOs" /> — connection, screenshots and disposal are
/// forwarded; all other operations throw <see cref="NotSupportedException" />.</summary>
internal sealed class IosAgentOsAdapter(IIosAgentOs agentOs) : IAgentOs
{
    /// <summary>
    /// Connect, disconnect, screenshot and dispose pass straight through; no coordinate conversion
    /// happens in this type.
    /// </summary>
    public Task ConnectAsync(CancellationToken cancellationToken = default) => agentOs.ConnectAsync(cancellationToken);

    public Task DisconnectAsync(CancellationToken cancellationToken = default) => agentOs.DisconnectAsync(cancellationToken);

    public Task<Imaging.ImageData> ScreenshotAsync(CancellationToken cancellationToken = default) => agentOs.ScreenshotAsync(cancellationToken);

    /// <summary>
    /// Disposing the adapter disposes the wrapped iOS instance, so the adapter owns it.
    /// </summary>
    public ValueTask DisposeAsync() => agentOs.DisposeAsync();

    /// <summary>Not supported on iOS.</summary>
    public Task MouseMoveAsync(int x, int y, int durationMs = 500, CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task ClickAsync(MouseButton button = MouseButton.Left, int count = 1, CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task MouseDownAsync(MouseButton button = MouseButton.Left, CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task MouseUpAsync(MouseButton button = MouseButton.Left, CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task MouseScrollAsync(int dx, int dy, CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task<Point> GetMousePositionAsync(CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task SetMousePositionAsync(int x, int y, CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS — use <see cref="IosAgentOsFacade.TypeAsync(string,System.Threading.CancellationToken)" />.</summary>
    public Task TypeAsync(string text, int typingSpeed = 50, CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task KeyDownAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task KeyUpAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task KeyTapAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, int count = 1, CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync(CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task<DisplayInfo?> GetActiveDisplayAsync(CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task SetDisplayAsync(int display = 1, CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS — use the <see cref="IIosAgentOs" /> app-management API.</summary>
    public Task RunCommandAsync(string command, int timeoutMs = 30000, CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>Not supported on iOS.</summary>
    public Task<SystemInfo> GetSystemInfoAsync(CancellationToken cancellationToken = default) => throw NotSupported();

    /// <summary>
    /// A new exception is built on each call and thrown by the caller, so every stack trace points
    /// at the member that was actually invoked.
    /// </summary>
    private static NotSupportedException NotSupported() => new(
        "This operation is not supported by the iOS device layer. " +
        "Use the IIosAgentOs API instead.");
}

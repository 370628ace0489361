using BridaVan.Imaging;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Android;

/// <summary>
/// Adapts an <see cref="IAndroidAgentOs" /> to the common <see cref="IAgentOs" /> contract.
/// Only connect, disconnect, and screenshot are supported; every other device-control method
/// throws <see cref="NotSupportedException" />.
/// </summary>
internal sealed class AndroidAgentOsAdapter : IAgentOs
{
    private readonly IAndroidAgentOs _agentOs;
    public AndroidAgentOsAdapter(IAndroidAgentOs agentOs) => _agentOs = agentOs;

    public Task ConnectAsync(CancellationToken cancellationToken = default) =>
        _agentOs.ConnectAsync(cancellationToken);

    public Task DisconnectAsync(CancellationToken cancellationToken = default) =>
        _agentOs.DisconnectAsync(cancellationToken);

    public Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default) =>
        _agentOs.ScreenshotAsync(cancellationToken);

    /// <summary>
    /// Disposing the adapter disposes the wrapped Android OS, so the adapter owns it.
    /// </summary>
    public ValueTask DisposeAsync() => _agentOs.DisposeAsync();

    /// <summary>
    /// Creates a new exception on every call, so each throw carries its own stack trace.
    /// </summary>
    private static NotSupportedException NotSupported() =>
        new(
            "This operation is not supported by the Android device layer. Use the IAndroidAgentOs API instead."
        );

    /// <summary>
    /// Every input and display method below throws at once without calling the wrapped device.
    /// Callers must use the Android interface for touch, keys and displays, because the desktop
    /// mouse and keyboard model does not map onto them.
    /// </summary>
    public Task MouseMoveAsync(
        int x,
        int y,
        int durationMs = 500,
        CancellationToken cancellationToken = default
    ) => throw NotSupported();

    public Task ClickAsync(
        MouseButton button = MouseButton.Left,
        int count = 1,
        CancellationToken cancellationToken = default
    ) => throw NotSupported();

    public Task MouseDownAsync(
        MouseButton button = MouseButton.Left,
        CancellationToken cancellationToken = default
    ) => throw NotSupported();

    public Task MouseUpAsync(
        MouseButton button = MouseButton.Left,
        CancellationToken cancellationToken = default
    ) => throw NotSupported();

    public Task MouseScrollAsync(
        int dx,
        int dy,
        CancellationToken cancellationToken = default
    ) => throw NotSupported();

    public Task<Point> GetMousePositionAsync(CancellationToken cancellationToken = default) =>
        throw NotSupported();

    public Task SetMousePositionAsync(int x, int y, CancellationToken cancellationToken = default) =>
        throw NotSupported();

    public Task TypeAsync(
        string text,
        int typingSpeed = 50,
        CancellationToken cancellationToken = default
    ) => throw NotSupported();

    public Task KeyDownAsync(
        Key key,
        ModifierKeys modifiers = ModifierKeys.None,
        CancellationToken cancellationToken = default
    ) => throw NotSupported();

    public Task KeyUpAsync(
        Key key,
        ModifierKeys modifiers = ModifierKeys.None,
        CancellationToken cancellationToken = default
    ) => throw NotSupported();

    public Task KeyTapAsync(
        Key key,
        ModifierKeys modifiers = ModifierKeys.None,
        int count = 1,
        CancellationToken cancellationToken = default
    ) => throw NotSupported();

    public Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync(
        CancellationToken cancellationToken = default
    ) => throw NotSupported();

    public Task<DisplayInfo> GetActiveDisplayAsync(CancellationToken cancellationToken = default) =>
        throw NotSupported();

    public Task SetDisplayAsync(
        int display = 1,
        CancellationToken cancellationToken = default
    ) => throw NotSupported();

    /// <summary>
    /// Shell access is also unavailable through this contract, even though the Android interface
    /// offers it.
    /// </summary>
    public Task RunCommandAsync(
        string command,
        int timeoutMs = 30000,
        CancellationToken cancellationToken = default
    ) => throw NotSupported();

    public Task<SystemInfo> GetSystemInfoAsync(CancellationToken cancellationToken = default) =>
        throw NotSupported();
}

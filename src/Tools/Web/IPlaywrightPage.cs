namespace BridaVan.Tools.Web;

/// <summary>
/// Abstraction over the Playwright IPage surface used by <see cref="WebOperatorV2"/>.
/// </summary>
internal interface IPlaywrightPage
{
    (int Width, int Height)? ViewportSize { get; }
    /// <summary>
    /// Page coordinates for the mouse methods below are given as floats.
    /// </summary>
    string Url { get; }

    Task<byte[]> ScreenshotAsync();
    Task MouseMoveAsync(float x, float y);
    /// <summary>
    /// Button names are passed as plain strings, not as MouseButton values.
    /// </summary>
    Task MouseDownAsync(string button);
    Task MouseUpAsync(string button);
    Task MouseWheelAsync(float deltaX, float deltaY);
    /// <summary>
    /// delayMs is the delay between typed characters.
    /// </summary>
    Task KeyboardTypeAsync(string text, float delayMs);
    Task KeyboardDownAsync(string key);
    Task KeyboardUpAsync(string key);
    Task KeyboardPressAsync(string key);
    Task GotoAsync(string url);
    Task GoBackAsync();
    Task GoForwardAsync();
    Task<string> TitleAsync();
    /// <summary>
    /// Returns one string per matched element in the given scope.
    /// </summary>
    Task<IReadOnlyList<string>> ReadAsync(WebPageContent content, WebElementScope scope);

    /// <summary>
    /// Fired when the page initiates a download. The handler keeps the download alive;
    /// the caller is responsible for saving it (<see cref="IPlaywrightDownload.SaveAsAsync"/>).
    /// </summary>
    void OnDownload(Action<IPlaywrightDownload> handler);

    /// <summary>
    /// Fired when the page opens a file chooser.
    /// </summary>
    void OnFileChooser(Action<IPlaywrightFileChooser> handler);

    /// <summary>
    /// Fired when the page is about to show a JS dialog (alert/confirm/prompt). The
    /// default Playwright behavior auto-dismisses; registering a handler takes over
    /// ownership so the driver can accept/dismiss explicitly via Dialog(...).
    /// </summary>
    void OnDialog(Action<IPlaywrightDialog> handler);

    /// <summary>
    /// Yields to the Playwright dispatcher so pending callbacks (e.g. OnDownload) fire.
    /// </summary>
    Task PumpEventsAsync();
}

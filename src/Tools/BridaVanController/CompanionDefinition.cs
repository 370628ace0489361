namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// Describes where a companion processor (iPad or Zebra) is reachable and the geometry it reports.
///
/// Every detail is explicit on purpose: there is no device discovery, the video-capture device is located
/// by name, and <see cref="CaptureLabel"/> plus <see cref="Viewport"/> are simply what the reporting
/// software displays. Which companion to use is your decision.
/// </summary>
/// <param name="Platform">Whether this is an iPad or a Zebra companion.</param>
/// <param name="Host">The companion's IP address or hostname.</param>
/// <param name="Port">The controller port the companion listens on; 27000 by default.</param>
/// <param name="CaptureLabel">The capture size as the target computer's reporting shows it, e.g. "1080P".</param>
/// <param name="Capture">The capture size in pixels; width and height are set independently.</param>
/// <param name="Viewport">The target screen's viewport in capture-area pixels, as the reporting software shows it.</param>
/// <param name="Region">
/// Optional: when the capture area extends beyond the target window, the part of the capture area the
/// window occupies, in capture-area pixels. The modeled viewport is fitted to this rectangle instead
/// of the whole capture, so <c>ComputerController.CaptureScreenshotAsync()</c> yields a properly
/// fitted screenshot of the target window. <c>null</c> fits the modeled viewport to the whole capture.
/// </param>
public sealed record CompanionDefinition(
    CompanionPlatform Platform,
    string Host,
    int Port,
    string CaptureLabel,
    CompanionSize Capture,
    CompanionSize Viewport,
    CompanionRegion? Region = null
)
{
    /// <summary>The controller port a companion listens on unless told otherwise.</summary>
    public const int DefaultPort = 27000;
}

using BridaVan.Imaging;
using BridaVan.Surface;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Turns device connection and screenshot events into rows with origin "surface", targeted at the
/// device by name.
/// </summary>
public sealed class SurfaceToRunLogMapper : ISurfaceHooks, ITargetSwitchHooks
{
    private RunLogger _log;

    public SurfaceToRunLogMapper(RunLogger log) => _log = log;

    public const string SwitchedFromKey = "from";
    public const string SwitchedToKey = "to";
    public const string ScreenshotWidthKey = "width";
    public const string ScreenshotHeightKey = "height";

    public void OnTargetAdded(ITarget target)
    {
        // `Class` tells an instance of a connection from the connection type.
        _log.Buffer.AddSurfaceRow("target_added", target.Name, $"{target.Name} ({target.Class}) was added");
    }

    public void OnTargetReady(ITarget target)
    {
        _log.Buffer.AddSurfaceRow("target_ready", target.Name, $"{target.Name} is ready");
    }

    public void OnTargetLost(ITarget target)
    {
        _log.Buffer.AddSurfaceRow("target_lost", target.Name, $"{target.Name} is not connected any more");
    }

    public void OnTargetRemoved(ITarget target)
    {
        _log.Buffer.AddSurfaceRow("target_removed", target.Name, $"{target.Name} was disconnected");
    }

    public void OnTargetSwitched(ITarget from, ITarget to)
    {
        // The row is filed under the target switched to; the one switched from is only in its
        // content.
        _log.Buffer.AddSurfaceRow(
            "target_switched",
            to.Name,
            new Dictionary<string, string> { [SwitchedFromKey] = from.Name, [SwitchedToKey] = to.Name }
        );
    }

    /// <summary>
    /// Records only the image size, not its pixels, to keep the log small.
    /// </summary>
    public void OnScreenshot(ITarget target, ImageData image)
    {
        _log.Buffer.AddSurfaceRow(
            "screenshot",
            target.Name,
            new Dictionary<string, int> { [ScreenshotWidthKey] = image.Width, [ScreenshotHeightKey] = image.Height }
        );
    }

    public void OnNotice(ITarget target, string text) => _log.Buffer.AddSurfaceRow("notice", target.Name, text);
}

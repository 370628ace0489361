using System.Collections.Generic;
using BridaVan.Devices.Drivers;
using BridaVan.Surface;

namespace BridaVan.Tools.Web;

/// <summary>
/// The <see cref="Capability"/> set for the browser — the single place tool names map onto
/// <see cref="WebScreen"/> operations.
/// </summary>
internal static class WebCapabilities
{
    /// <summary>
    /// A fresh set.
    /// </summary>
    public static IReadOnlyList<Capability> Default()
    {
        // Each call builds new capability instances, so callers never share one set.
        return new Capability[]
        {
            new WebScreenshotCapability(),
            new WebMouseMoveCapability(),
            new WebMouseClickCapability(),
            new WebMouseScrollCapability(),
            new WebMouseHoldDownCapability(),
            new WebMouseReleaseCapability(),
            new WebTypeCapability(),
            new WebKeyboardTapCapability(),
            new WebKeyboardPressedCapability(),
            new WebKeyboardReleaseCapability(),
            new WebGotoCapability(),
            new WebBackCapability(),
            new WebForwardCapability(),
            new WebGetPageTitleCapability(),
            new WebGetPageUrlCapability(),
            new WebWaitForDownloadsCapability(),
            new WebListDownloadsCapability(),
            new WebSetFileChooserFilesCapability(),
            new WebAnswerDialogCapability(),
            new ScreenlessCapability<WebScreen>(
                "exception_tool", static () => new Computer.ExceptionTool()),
        };
    }
}

/// <summary>
/// Raised by a web tool when a browser download could not be saved.
/// </summary>
public sealed class DownloadException : AgentOSException
{
    /// <summary>
    /// Deriving from AgentOSException lets handlers that catch the base type catch download
    /// failures too.
    /// </summary>
    public DownloadException(string message) : base(message)
    {
    }
}

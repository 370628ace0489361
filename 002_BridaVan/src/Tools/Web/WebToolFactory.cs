using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Web;

/// <summary>
/// Builds the standard web tool set, all sharing one browser facade.
/// </summary>
public static class WebToolFactory
{
    /// <summary>
    /// The order here is the order the tools are offered to the model.
    /// </summary>
    public static IReadOnlyList<Tool> CreateDefaultTools(IWebAgentOs facade) =>
    [
        new WebScreenshotTool(facade),
        new WebMouseMoveTool(facade),
        new WebMouseClickTool(facade),
        new WebMouseScrollTool(facade),
        new WebMouseHoldDownTool(facade),
        new WebMouseReleaseTool(facade),
        new WebTypeTool(facade),
        new WebKeyboardTapTool(facade),
        new WebKeyboardPressedTool(facade),
        new WebKeyboardReleaseTool(facade),
        new WebGotoTool(facade),
        new WebBackTool(facade),
        new WebForwardTool(facade),
        new WebGetPageTitleTool(facade),
        new WebGetPageUrlTool(facade),
        new WebWaitForDownloadsTool(facade),
        new WebListDownloadsTool(facade),
        new WebSetFileChooserFilesTool(facade),
        new WebAnswerDialogTool(facade),
        new ExceptionTool(),
    ];
}

using System.Text.Json.Nodes;

namespace BridaVan.Tools.Web;

public sealed partial class WebGotoTool : WebBaseTool
{
    /// <summary>
    /// The URL is passed on exactly as given; the reply echoes the requested URL, not the address
    /// the browser may have been redirected to.
    /// </summary>
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        string url = input["url"]!.GetValue<string>();
        await AgentOs.GotoAsync(url, cancellationToken).ConfigureAwait(false);
        return await WithPageNoticesAsync($"Navigated to: {url}", cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Goes back one history entry; with no earlier entry the browser does nothing and the tool still
/// reports success.
/// </summary>
public sealed class WebBackTool : WebBaseTool
{
    public WebBackTool(IWebAgentOs agentOs)
        : base(
            name: "playwright_back_tool",
            description: "\n" +
                         "                Navigates back to the previous page in the browser history.\n" +
                         "                This is equivalent to clicking the back button in a browser.\n" +
                         "                If there is no previous page in the history, this action will have no\n" +
                         "                effect.\n" +
                         "                ",
            agentOs: agentOs,
            inputSchema: null)
    {
        IsCacheable = true;
    }

    /// <summary>
    /// The input is ignored because the tool declares no schema.
    /// </summary>
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        await AgentOs.BackAsync(cancellationToken).ConfigureAwait(false);
        return await WithPageNoticesAsync("Navigated back to the previous page", cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Goes forward one history entry; with no later entry the call has no effect but the same message
/// is returned.
/// </summary>
public sealed class WebForwardTool : WebBaseTool
{
    public WebForwardTool(IWebAgentOs agentOs)
        : base(
            name: "playwright_forward_tool",
            description: "\n" +
                         "                Navigates forward to the next page in the browser history.\n" +
                         "                This is equivalent to clicking the forward button in a browser.\n" +
                         "                If there is no next page in the history, this action will have no\n" +
                         "                effect.\n" +
                         "                ",
            agentOs: agentOs,
            inputSchema: null)
    {
        IsCacheable = true;
    }

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        await AgentOs.ForwardAsync(cancellationToken).ConfigureAwait(false);
        return await WithPageNoticesAsync("Navigated forward to the next page", cancellationToken).ConfigureAwait(false);
    }
}

public sealed class WebGetPageTitleTool : WebBaseTool
{
    public WebGetPageTitleTool(IWebAgentOs agentOs)
        : base(
            name: "playwright_get_page_title_tool",
            description: "\n" +
                         "                Retrieves the title of the currently loaded webpage.\n" +
                         "                The title is typically displayed in the browser tab and represents\n" +
                         "                the main heading or name of the page content.\n" +
                         "                ",
            agentOs: agentOs,
            inputSchema: null)
    {
        IsCacheable = true;
    }

    /// <summary>
    /// Returns the plain title without page notices, unlike the navigation tools.
    /// </summary>
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        string title = await AgentOs.GetPageTitleAsync(cancellationToken).ConfigureAwait(false);
        return $"Page title: {title}";
    }
}

public sealed class WebGetPageUrlTool : WebBaseTool
{
    public WebGetPageUrlTool(IWebAgentOs agentOs)
        : base(
            name: "playwright_get_page_url_tool",
            description: "\n" +
                         "                Retrieves the URL of the currently loaded webpage.\n" +
                         "                This returns the full URL including protocol, domain, path, and query\n" +
                         "                parameters.\n" +
                         "                ",
            agentOs: agentOs,
            inputSchema: null)
    {
        IsCacheable = true;
    }

    /// <summary>
    /// Returns the current address as the browser reports it, which can differ from the last goto
    /// URL after redirects.
    /// </summary>
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        string url = await AgentOs.GetPageUrlAsync(cancellationToken).ConfigureAwait(false);
        return $"Current page URL: {url}";
    }
}

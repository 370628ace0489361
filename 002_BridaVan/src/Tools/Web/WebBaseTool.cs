using System.Text.Json.Nodes;
using BridaVan.Imaging;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Web;

/// <summary>
/// Common base for the web tools.
/// </summary>
/// <param name="name">The tool's name.</param>
/// <param name="description">The tool's description.</param>
/// <param name="agentOs">The web operating system.</param>
/// <param name="inputSchema">The input schema, or <c>null</c> when the tool takes no input.</param>
public abstract class WebBaseTool(
    string name,
    string description,
    IWebAgentOs agentOs,
    JsonObject? inputSchema = null)
    : Tool(name, description, inputSchema)
{
    /// <summary>
    /// The web operating system.
    /// </summary>
    protected IWebAgentOs AgentOs { get; } = agentOs;

    /// <summary>
    /// Appends a note about an open dialog or file chooser to a tool's result, if one is open.
    /// </summary>
    protected async ValueTask<string> WithPageNoticesAsync(string text, CancellationToken cancellationToken)
    {
        // A dialog is reported before a file chooser, and at most one notice is added, since the
        // dialog blocks other input until answered.
        if (AgentOs.OpenDialog is { } dialog)
        {
            return text + "\n\n" + DescribeDialog(dialog);
        }

        // Unlike the dialog, which is read from a property, the file chooser is looked up
        // asynchronously on every call.
        if (await AgentOs.GetOpenFileChooserAsync(cancellationToken).ConfigureAwait(false) is { } chooser)
        {
            return text + "\n\n" + DescribeFileChooser(chooser);
        }

        return text;
    }

    /// <summary>
    /// Tells the model what to do about a dialog that is open, and why the page will not answer it.
    /// </summary>
    internal static string DescribeDialog(WebDialog dialog)
    {
        (string kind, string actions) = dialog.Type switch
        {
            WebDialogType.Confirm => ("A confirm dialog", "accept=true for OK or accept=false for Cancel"),
            WebDialogType.Prompt => ("A prompt dialog", "accept=true and prompt_text for OK with that text" +
                (dialog.DefaultValue.Length > 0 ? " (pre-filled: '" + dialog.DefaultValue + "')" : "") +
                ", or accept=false for Cancel"),
            WebDialogType.BeforeUnload => ("A leave-page dialog", "accept=true to leave the page or accept=false to stay"),
            _ => ("An alert dialog", "accept=true to close it")
        };

        // The message tells the model that screenshots will not show the dialog, so it does not
        // retry clicks on a page that cannot respond.
        return kind + " is open: '" + dialog.Message + "'. It blocks the page and is not " +
            "drawn in screenshots, which show the page as it was when the dialog opened. " +
            "Other input is refused until you call " + "answer_dialog" + " with " + actions + ".";
    }

    /// <summary>
    /// Tells the model what to do about a file chooser that is open, and why the page will not answer it.
    /// </summary>
    internal static string DescribeFileChooser(WebFileChooser chooser)
    {
        string many = chooser.IsMultiple ? "one or more files" : "one file";
        // A null Accept means no type restriction was given, so the types part is left out.
        string accepted = chooser.Accept is null ? "" : ", accepted types: " + chooser.Accept;

        return $"A file chooser is open ({many}{accepted}). It does not appear in screenshots and " +
            "no dialog will show. Call set_file_chooser_files with the full path(s) of the " +
            "file(s) to upload, or with an empty list to dismiss it.";
    }
}

/// <summary>
/// Takes a screenshot of the current browser page.
/// </summary>
public sealed class WebScreenshotTool : WebBaseTool
{
    /// <summary>
    /// Creates a new <see cref="WebScreenshotTool"/> instance.
    /// </summary>
    /// <param name="agentOs">The web operating system.</param>
    public WebScreenshotTool(IWebAgentOs agentOs)
        : base("screenshot", "Take a screenshot of the current browser page.", agentOs)
    {
        // Marked cacheable like the page read.
        IsCacheable = true;
    }

    /// <inheritdoc />
    public override async ValueTask<BridaVan.Tools.Computer.ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default)
    {
        ImageData screenshot = await AgentOs.ScreenshotAsync(cancellationToken).ConfigureAwait(false);

        // Notices are added after the screenshot so that the model learns why the image may not
        // show a dialog or chooser that is open.
        return ToolResult.FromTextAndImage(
            await WithPageNoticesAsync("Screenshot was taken.", cancellationToken).ConfigureAwait(false),
            screenshot);
    }
}

/// <summary>
/// Moves the mouse on the web page.
/// </summary>
public sealed class WebMouseMoveTool : WebBaseTool
{
    public override async ValueTask<BridaVan.Tools.Computer.ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default)
    {
        (int x, int y) = ComputerMoveMouseTool.ParseCoordinates(input["x"], input["y"]);

        // The move takes 500 milliseconds or units as passed to MouseMoveAsync rather than jumping
        // there instantly.
        await AgentOs.MouseMoveAsync(x, y, 500, cancellationToken).ConfigureAwait(false);

        return $"Mouse was moved to ({x}, {y}).";
    }
}

/// <summary>
/// Clicks the mouse on the web page.
/// </summary>
public sealed class WebMouseClickTool : WebBaseTool
{
    public override async ValueTask<BridaVan.Tools.Computer.ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default)
    {
        string button = input["mouse_button"]!.GetValue<string>();
        // A missing click count means a single click.
        int count = input["number_of_clicks"]?.GetValue<int>() ?? 1;

        await AgentOs.ClickAsync(ComputerToolSchemas.ParseMouseButton(button), count, cancellationToken)
            .ConfigureAwait(false);

        // A click is what most often opens a dialog or file chooser, so the result checks for one.
        return await WithPageNoticesAsync(
            $"Mouse button {button} was clicked {count} times.", cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Scrolls the mouse wheel on the web page.
/// </summary>
public sealed class WebMouseScrollTool : WebBaseTool
{
    public override async ValueTask<BridaVan.Tools.Computer.ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default)
    {
        int dx = input["dx"]!.GetValue<int>();
        int dy = input["dy"]!.GetValue<int>();

        await AgentOs.MouseScrollAsync(dx, dy, cancellationToken).ConfigureAwait(false);

        return $"Mouse was scrolled by ({dx}, {dy}).";
    }
}

/// <summary>
/// Holds a mouse button down on the web page.
/// </summary>
public sealed class WebMouseHoldDownTool : WebBaseTool
{
    /// <summary>
    /// Creates a new <see cref="WebMouseHoldDownTool"/> instance.
    /// </summary>
    /// <param name="agentOs">The web operating system.</param>
    public WebMouseHoldDownTool(IWebAgentOs agentOs)
        : base("mouse_hold_down",
            "Hold down the mouse button at the current position on the page.",
            agentOs,
            ComputerMouseHoldDownTool.MouseButtonOnlySchema("The mouse button to hold down."))
    {
        // Set the same way as the read-only tools, although this one changes the mouse state.
        IsCacheable = true;
    }

    /// <inheritdoc />
    public override async ValueTask<BridaVan.Tools.Computer.ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default)
    {
        string button = input["mouse_button"]!.GetValue<string>();

        await AgentOs.MouseDownAsync(ComputerToolSchemas.ParseMouseButton(button), cancellationToken)
            .ConfigureAwait(false);

        return "Mouse button " + button + " is now held down.";
    }
}

/// <summary>
/// Releases a mouse button on the web page.
/// </summary>
public sealed class WebMouseReleaseTool : WebBaseTool
{
    /// <summary>
    /// Creates a new <see cref="WebMouseReleaseTool"/> instance.
    /// </summary>
    /// <param name="agentOs">The web operating system.</param>
    public WebMouseReleaseTool(IWebAgentOs agentOs)
        : base("mouse_release",
            "Release the mouse button at the current position on the page.",
            agentOs,
            ComputerMouseHoldDownTool.MouseButtonOnlySchema("The mouse button to release."))
    {
        IsCacheable = true;
    }

    /// <inheritdoc />
    public override async ValueTask<BridaVan.Tools.Computer.ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default)
    {
        string button = input["mouse_button"]!.GetValue<string>();

        await AgentOs.MouseUpAsync(ComputerToolSchemas.ParseMouseButton(button), cancellationToken)
            .ConfigureAwait(false);

        // Releasing the button can finish a click or drag, so notices are checked here but not
        // after a hold-down.
        return await WithPageNoticesAsync(
            "Mouse button " + button + " was released.", cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Types text on the web page.
/// </summary>
public sealed class WebTypeTool : WebBaseTool
{
    public override async ValueTask<BridaVan.Tools.Computer.ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default)
    {
        string text = input["text"]!.GetValue<string>();
        // A missing typing speed defaults to 50, passed as-is to TypeAsync.
        int typingSpeed = input["typing_speed"]?.GetValue<int>() ?? 50;

        await AgentOs.TypeAsync(text, typingSpeed, cancellationToken).ConfigureAwait(false);

        return await WithPageNoticesAsync("Text '" + text + "' was typed.", cancellationToken).ConfigureAwait(false);
    }
}

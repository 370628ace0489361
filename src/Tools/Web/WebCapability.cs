using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Devices.Drivers;
using BridaVan.Imaging;
using BridaVan.Surface;

namespace BridaVan.Tools.Web;

/// <summary>
/// Base type for the browser capabilities. A capability whose action can throw (playwright errors,
/// navigation problems, unsaved downloads …) overrides <see cref="InvokeAsync(WebScreen,JsonObject,CancellationToken)"/>
/// and returns an error <see cref="ToolResult"/> instead of throwing.
/// </summary>
internal abstract class WebCapability : ScreenCapability<WebScreen>
{
    protected WebCapability(string name, string description, JsonObject? inputSchema = null)
        : base(name, description, inputSchema)
    {
    }

    /// <summary>
    /// Describes the pending browser dialog and/or file chooser, when one is open. A screenshot
    /// cannot show either. When both are open the dialog is described.
    /// </summary>
    protected static async ValueTask<string> WithPageNoticesAsync(
        WebScreen screen, string text, CancellationToken cancellationToken)
    {
        // The dialog is checked first and returns early, so when a dialog and a file chooser are
        // both open only the dialog is described and the chooser lookup is skipped.
        var dialog = screen.OpenDialog;
        if (dialog != null)
        {
            return text + "\n\n" + DescribeDialog(dialog);
        }

        // A file chooser is looked up only when no dialog is open; a null result leaves the text
        // unchanged.
        var fileChooser = await screen.GetOpenFileChooserAsync(cancellationToken).ConfigureAwait(false);
        return fileChooser == null ? text : text + "\n\n" + DescribeFileChooser(fileChooser);
    }

    internal static string DescribeDialog(WebDialog dialog)
    {
        // Any dialog type not matched here, including alert, falls to the last arm, which offers
        // only accept=true.
        var (kind, options) = dialog.Type switch
        {
            WebDialogType.Confirm => (
                "A confirm dialog",
                "accept=true for OK or accept=false for Cancel"),
            WebDialogType.Prompt => (
                "A prompt dialog",
                "accept=true and prompt_text for OK with that text"
                + (dialog.DefaultValue.Length > 0 ? $" (pre-filled: '{dialog.DefaultValue}')" : "")
                + ", or accept=false for Cancel"),
            WebDialogType.BeforeUnload => (
                "A leave-page dialog",
                "accept=true to leave the page or accept=false to stay"),
            _ => (
                "An alert dialog",
                "accept=true to close it"),
        };
        // The text names the answering tool through its constant, so renaming that tool keeps this
        // instruction correct.
        return
            $"{kind} is open: '{dialog.Message}'. It blocks the page and is not drawn in screenshots, "
            + $"which show the page as it was when the dialog opened. Other input is refused until you "
            + $"call {WebAnswerDialogCapability.ToolName} with {options}.";
    }

    internal static string DescribeFileChooser(WebFileChooser chooser)
    {
        var multiple = chooser.IsMultiple ? "one or more files" : "one file";
        // A null accept filter leaves the types clause out entirely instead of printing an empty
        // list.
        var types = chooser.Accept == null ? "" : $", accepted types: {chooser.Accept}";
        // An empty list is offered as the way to dismiss, which matches the set_file_chooser_files
        // tool treating zero paths as a dismissal.
        return $"A file chooser is open ({multiple}{types}). It does not appear in screenshots and "
               + $"no dialog will show. Call {WebSetFileChooserFilesCapability.ToolName} with the full "
               + "path(s) of the file(s) to upload, or with an empty list to dismiss it.";
    }
}

/// <summary>
/// The <c>screenshot</c> tool, browser flavour. A screenshot of the page — the agent's eyes — so a
/// dialog or a file chooser may also be attached to it, describing what the page cannot show.
/// </summary>
internal sealed class WebScreenshotCapability : WebCapability
{
    public WebScreenshotCapability()
        : base("screenshot", "Take a screenshot of the current browser page.")
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        // The screenshot is taken before the notices are gathered, so the image and the dialog or
        // chooser text describe the same moment.
        var screenshot = await screen.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        var text = await WithPageNoticesAsync(screen, "Screenshot was taken.", cancellationToken)
            .ConfigureAwait(false);
        return ToolResult.FromTextAndImage(text, screenshot);
    }
}

/// <summary>
/// The pointer tools, browser flavour. A click or a release may raise a dialog or a file chooser,
/// which is mentioned in its result.
/// </summary>
internal sealed class WebMouseMoveCapability : WebCapability
{
    public WebMouseMoveCapability()
        : base("mouse_move", "Move the mouse to the given position on the page.", Computer.Schema.Object(
            ("x", Computer.Schema.Integer("The x coordinate to move the mouse to.")),
            ("y", Computer.Schema.Integer("The y coordinate to move the mouse to."))))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var (x, y) = Computer.MoveMouseCapability.ParseCoordinates(input["x"], input["y"]);
        await screen.MouseMoveAsync(x, y, 500, cancellationToken).ConfigureAwait(false);
        // A move result carries no page notices, since only clicks, releases, typing, keys and
        // navigation are treated as able to raise a dialog or chooser.
        return $"Mouse was moved to ({x}, {y}).";
    }
}

internal sealed class WebMouseClickCapability : WebCapability
{
    public WebMouseClickCapability()
        : base("mouse_click", "Click a mouse button at the current position on the page.", Computer.Schema.Require(Computer.Schema.Object(
            ("mouse_button", Computer.Schema.MouseButton("The mouse button to click.")),
            ("number_of_clicks", Computer.Schema.Integer("How many times to click. Defaults to 1"))), "mouse_button"))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var buttonName = input["mouse_button"]!.GetValue<string>();
        // number_of_clicks is optional and defaults to one click.
        var count = input["number_of_clicks"]?.GetValue<int>() ?? 1;

        await screen.ClickAsync(
            Computer.ComputerToolSchemas.ParseMouseButton(buttonName), count, cancellationToken).ConfigureAwait(false);
        return await WithPageNoticesAsync(
            screen, $"Mouse button {buttonName} was clicked {count} times.", cancellationToken)
            .ConfigureAwait(false);
    }
}

internal sealed class WebMouseScrollCapability : WebCapability
{
    public WebMouseScrollCapability()
        : base("mouse_scroll", "Scroll the page with the mouse wheel at the current position.", Computer.Schema.Object(
            ("dx", Computer.Schema.Integer("Horizontal scroll amount; positive scrolls right.")),
            ("dy", Computer.Schema.Integer("Vertical scroll amount; positive scrolls down."))))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var dx = input["dx"]!.GetValue<int>();
        var dy = input["dy"]!.GetValue<int>();
        await screen.MouseScrollAsync(dx, dy, cancellationToken).ConfigureAwait(false);
        // Scrolling returns without page notices, like a move.
        return $"Mouse was scrolled by ({dx}, {dy}).";
    }
}

internal sealed class WebMouseHoldDownCapability : WebCapability
{
    public WebMouseHoldDownCapability()
        : base("mouse_hold_down", "Hold down the mouse button at the current position on the page.",
            Computer.MouseHoldDownCapability.MouseButtonOnlySchema("The mouse button to hold down."))
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var buttonName = input["mouse_button"]!.GetValue<string>();
        await screen.MouseDownAsync(
            Computer.ComputerToolSchemas.ParseMouseButton(buttonName), cancellationToken).ConfigureAwait(false);
        return $"Mouse button {buttonName} is now held down.";
    }
}

internal sealed class WebMouseReleaseCapability : WebCapability
{
    public WebMouseReleaseCapability()
        : base("mouse_release", "Release the mouse button at the current position on the page.",
            Computer.MouseHoldDownCapability.MouseButtonOnlySchema("The mouse button to release."))
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var buttonName = input["mouse_button"]!.GetValue<string>();
        await screen.MouseUpAsync(
            Computer.ComputerToolSchemas.ParseMouseButton(buttonName), cancellationToken).ConfigureAwait(false);
        // A release can finish a click, so its result is checked for a dialog or file chooser.
        return await WithPageNoticesAsync(
            screen, $"Mouse button {buttonName} was released.", cancellationToken).ConfigureAwait(false);
    }
}

internal sealed class WebTypeCapability : WebCapability
{
    public WebTypeCapability()
        : base("type", "Type the given text into the focused element of the page.", Computer.Schema.Require(Computer.Schema.Object(
            ("text", new JsonObject { ["type"] = "string", ["description"] = "The text to type." }),
            ("typing_speed", Computer.Schema.Integer("Delay between keystrokes in milliseconds. Defaults to 50"))), "text"))
    {
    }

    private const int DefaultTypingSpeed = 50;

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var text = input["text"]!.GetValue<string>();
        // typing_speed is passed on as the delay in milliseconds between keystrokes; without it
        // the delay is 50.
        var typingDelayMs = input["typing_speed"]?.GetValue<int>() ?? DefaultTypingSpeed;
        await screen.TypeAsync(text, typingDelayMs, cancellationToken).ConfigureAwait(false);
        return await WithPageNoticesAsync(screen, $"Text '{text}' was typed.", cancellationToken)
            .ConfigureAwait(false);
    }
}

internal sealed class WebKeyboardTapCapability : WebCapability
{
    public WebKeyboardTapCapability()
        : base("keyboard_tap", "Tap (press and release) a keyboard key in the browser.",
            Computer.KeyboardPressedCapability.KeySchema(
                "The key to tap.", "List of modifier keys to press along with the main key.", repeat: true))
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var key = input["key"]!.GetValue<string>();
        var modifierList = input["modifier_keys"];
        // count is optional and defaults to one tap.
        var count = input["count"]?.GetValue<int>() ?? 1;

        await screen.KeyTapAsync(
            new Computer.Key(key), Computer.ComputerToolSchemas.ParseModifiers(modifierList), count,
            cancellationToken).ConfigureAwait(false);
        // The plural suffix is dropped only for exactly one, so a count of 0 reads "0 times".
        var times = count != 1 ? "s" : "";
        return await WithPageNoticesAsync(
            screen,
            $"Key {key} was tapped{Computer.ComputerToolSchemas.DescribeModifiers(modifierList)} {count} time{times}.",
            cancellationToken).ConfigureAwait(false);
    }
}

internal sealed class WebKeyboardPressedCapability : WebCapability
{
    public WebKeyboardPressedCapability()
        : base("keyboard_pressed", "Press and hold a keyboard key in the browser.",
            Computer.KeyboardPressedCapability.KeySchema(
                "The key to press.", "List of modifier keys to press along with the main key."))
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var key = input["key"]!.GetValue<string>();
        var modifierList = input["modifier_keys"];

        await screen.KeyDownAsync(
            new Computer.Key(key), Computer.ComputerToolSchemas.ParseModifiers(modifierList), cancellationToken)
            .ConfigureAwait(false);
        return await WithPageNoticesAsync(
            screen,
            $"Key {key} is now pressed{Computer.ComputerToolSchemas.DescribeModifiers(modifierList)}.",
            cancellationToken).ConfigureAwait(false);
    }
}

internal sealed class WebKeyboardReleaseCapability : WebCapability
{
    public WebKeyboardReleaseCapability()
        : base("keyboard_release", "Release a keyboard key in the browser.",
            Computer.KeyboardPressedCapability.KeySchema(
                "The key to release.", "List of modifier keys to release along with the main key."))
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var key = input["key"]!.GetValue<string>();
        var modifierList = input["modifier_keys"];

        await screen.KeyUpAsync(
            new Computer.Key(key), Computer.ComputerToolSchemas.ParseModifiers(modifierList), cancellationToken)
            .ConfigureAwait(false);
        return await WithPageNoticesAsync(
            screen,
            $"Key {key} was released{Computer.ComputerToolSchemas.DescribeModifiers(modifierList)}.",
            cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// The page tools. Navigating can uncover an open dialog or a file chooser, and that fact
/// belongs in the result the agent sees next.
/// </summary>
internal sealed class WebGotoCapability : WebCapability
{
    public WebGotoCapability()
        : base("playwright_goto_tool", "Navigate the browser to the given URL.", Computer.Schema.Object(
            ("url", new JsonObject { ["type"] = "string", ["description"] = "The URL to open." })))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var url = input["url"]!.GetValue<string>();
        await screen.GotoAsync(url, cancellationToken).ConfigureAwait(false);
        return await WithPageNoticesAsync(screen, $"Navigated to: {url}", cancellationToken)
            .ConfigureAwait(false);
    }
}

internal sealed class WebBackCapability : WebCapability
{
    public WebBackCapability()
        : base("playwright_back_tool",
            "\n                Navigates back to the previous page in the browser history."
            + "\n                This is equivalent to clicking the back button in a browser."
            + "\n                If there is no previous page in the history, this action will have no"
            + "\n                effect."
            + "\n                ")
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        await screen.BackAsync(cancellationToken).ConfigureAwait(false);
        return await WithPageNoticesAsync(screen, "Navigated back to the previous page", cancellationToken)
            .ConfigureAwait(false);
    }
}

internal sealed class WebForwardCapability : WebCapability
{
    public WebForwardCapability()
        : base("playwright_forward_tool",
            "\n                Navigates forward to the next page in the browser history."
            + "\n                This is equivalent to clicking the forward button in a browser."
            + "\n                If there is no next page in the history, this action will have no"
            + "\n                effect."
            + "\n                ")
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        await screen.ForwardAsync(cancellationToken).ConfigureAwait(false);
        return await WithPageNoticesAsync(screen, "Navigated forward to the next page", cancellationToken)
            .ConfigureAwait(false);
    }
}

internal sealed class WebGetPageTitleCapability : WebCapability
{
    public WebGetPageTitleCapability()
        : base("playwright_get_page_title_tool",
            "\n                Retrieves the title of the currently loaded webpage."
            + "\n                The title is typically displayed in the browser tab and represents"
            + "\n                the main heading or name of the page content."
            + "\n                ")
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var title = await screen.GetPageTitleAsync(cancellationToken).ConfigureAwait(false);
        return $"Page title: {title}";
    }
}

internal sealed class WebGetPageUrlCapability : WebCapability
{
    public WebGetPageUrlCapability()
        : base("playwright_get_page_url_tool",
            "\n                Retrieves the URL of the currently loaded webpage."
            + "\n                This returns the full URL including protocol, domain, path, and query"
            + "\n                parameters."
            + "\n                ")
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var url = await screen.GetPageUrlAsync(cancellationToken).ConfigureAwait(false);
        return $"Current page URL: {url}";
    }
}

/// <summary>
/// The <c>wait_for_downloads</c> tool, browser flavour.
/// </summary>
internal sealed class WebWaitForDownloadsCapability : WebCapability
{
    public WebWaitForDownloadsCapability()
        : base("wait_for_downloads",
            "Wait until any in-progress browser downloads have finished saving, then report the files that "
            + "were downloaded and their paths. Call this after triggering a download (e.g. clicking a "
            + "download link) to confirm it completed and to learn where the file was saved. Reports an "
            + "error if a download could not be saved.")
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        try
        {
            // Only DownloadException is turned into an error result; any other exception still
            // propagates.
            var files = await screen.WaitUntilDownloadsCompleteAsync(cancellationToken).ConfigureAwait(false);
            // An empty list means nothing finished, reported as text rather than as an error.
            return files.Count == 0
                ? "No browser downloads have completed."
                : $"{files.Count} file(s) downloaded:\n{string.Join("\n", files)}";
        }
        catch (DownloadException ex)
        {
            return ToolResult.Error($"A browser download failed to save: {ex.Message}");
        }
    }
}

/// <summary>
/// The <c>list_downloads</c> tool, browser flavour.
/// </summary>
internal sealed class WebListDownloadsCapability : WebCapability
{
    public WebListDownloadsCapability()
        : base("list_downloads",
            "List the files that have finished downloading in this browser session so far, with their paths. "
            + "Does not wait for an in-progress download — use wait_for_downloads for that.")
    {
    }

    /// <summary>
    /// The list is read without awaiting, so the result is wrapped in a completed ValueTask.
    /// </summary>
    protected override ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var files = screen.DownloadedFiles;
        ToolResult result = files.Count == 0
            ? "No files have been downloaded in this session yet."
            : $"{files.Count} file(s) downloaded so far:\n{string.Join("\n", files)}";
        return ValueTask.FromResult(result);
    }
}

/// <summary>
/// The <c>set_file_chooser_files</c> tool, browser flavour: hands the paths the agent picked to the
/// chooser the page opened.
/// </summary>
internal sealed class WebSetFileChooserFilesCapability : WebCapability
{
    public const string ToolName = "set_file_chooser_files";

    public WebSetFileChooserFilesCapability()
        : base(ToolName, "Answer the open file chooser with the files to upload; an empty list dismisses it.", Computer.Schema.Object(
            ("file_paths", new JsonObject
            {
                ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = "Full paths of the files to upload.",
            })))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        // A missing or non-array file_paths is refused before the screen is touched.
        if (input["file_paths"] is not JsonArray pathsNode)
        {
            return ToolResult.Error("file_paths must be a list of file paths.");
        }

        // Null, empty and whitespace-only entries are dropped, so a list holding only such entries
        // becomes empty and dismisses the chooser.
        var paths = pathsNode
            .Select(node => node?.GetValue<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .ToArray();

        try
        {
            // Failures from the screen arrive as AgentOSException and become an error result
            // instead of being thrown.
            await screen.SetFileChooserFilesAsync(paths, cancellationToken).ConfigureAwait(false);
        }
        catch (AgentOSException ex)
        {
            return ToolResult.Error(ex.Message);
        }

        return paths.Length == 0
            ? "The file chooser was dismissed without selecting a file."
            : $"{paths.Length} file(s) selected in the file chooser:\n{string.Join("\n", paths)}";
    }
}

/// <summary>
/// The <c>answer_dialog</c> tool, browser flavour: accepts or dismisses the pending alert,
/// confirm, prompt or leave-page modal.
/// </summary>
internal sealed class WebAnswerDialogCapability : WebCapability
{
    public const string ToolName = "answer_dialog";

    public WebAnswerDialogCapability()
        : base(ToolName, "Answer the open browser dialog (alert, confirm, prompt or leave-page).", Computer.Schema.Require(Computer.Schema.Object(
            ("accept", new JsonObject { ["type"] = "boolean", ["description"] = "true for OK, false for Cancel." }),
            ("prompt_text", new JsonObject { ["type"] = "string", ["description"] = "The text to answer a prompt dialog with." })), "accept"))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(
        WebScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        // A missing accept answers with Cancel.
        var accept = input["accept"]?.GetValue<bool>() ?? false;
        var promptText = input["prompt_text"]?.GetValue<string>();

        // The dialog is captured before answering so its message can still be quoted after it has
        // closed.
        var dialog = screen.OpenDialog;
        try
        {
            await screen.AnswerDialogAsync(accept, promptText, cancellationToken).ConfigureAwait(false);
        }
        catch (AgentOSException ex)
        {
            return ToolResult.Error(ex.Message);
        }

        var answer = accept ? "OK" : "Cancel";
        // When no dialog was recorded beforehand, the result names no message.
        var subject = dialog == null ? "The dialog" : $"The dialog '{dialog.Message}'";
        // Answering one dialog can open another dialog or a chooser, so the notices are gathered
        // again afterwards.
        return await WithPageNoticesAsync(screen, $"{subject} was answered with {answer}.", cancellationToken)
            .ConfigureAwait(false);
    }
}

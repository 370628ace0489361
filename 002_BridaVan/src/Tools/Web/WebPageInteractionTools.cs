using System.Text.Json.Nodes;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Web;

/// <summary>
/// Blocks until pending downloads are saved; a save failure becomes a tool error result instead of
/// an exception.
/// </summary>
public sealed class WebWaitForDownloadsTool(IWebAgentOs agentOs) : WebBaseTool(
    name: "wait_for_downloads",
    description: "Wait until any in-progress browser downloads have finished saving, then report the files that were downloaded and their paths. Call this after triggering a download (e.g. clicking a download link) to confirm it completed and to learn where the file was saved. Reports an error if a download could not be saved.",
    agentOs: agentOs,
    inputSchema: null)
{
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        try
        {
            IReadOnlyList<string> downloads = await AgentOs.WaitUntilDownloadsCompleteAsync(cancellationToken).ConfigureAwait(false);
            // An empty list yields a message rather than an empty string so the model gets an
            // explicit answer.
            return downloads.Count == 0
                ? "No browser downloads have completed."
                : $"{downloads.Count} file(s) downloaded:\n{string.Join("\n", downloads)}";
        }
        catch (DownloadException ex)
        {
            return ToolResult.Error($"A browser download failed to save: {ex.Message}");
        }
    }
}

/// <summary>
/// Reads the list of finished downloads without waiting, so a download still in progress is not
/// listed.
/// </summary>
public sealed class WebListDownloadsTool(IWebAgentOs agentOs) : WebBaseTool(
    name: "list_downloads",
    description: "List the files that have finished downloading in this browser session so far, with their paths. Does not wait for an in-progress download — use wait_for_downloads for that.",
    agentOs: agentOs,
    inputSchema: null)
{
    public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> downloads = AgentOs.DownloadedFiles;
        return new ValueTask<ToolResult>(downloads.Count == 0
            ? "No files have been downloaded in this session yet."
            : $"{downloads.Count} file(s) downloaded so far:\n{string.Join("\n", downloads)}");
    }
}

public sealed partial class WebSetFileChooserFilesTool : WebBaseTool
{
    public const string ToolName = "set_file_chooser_files";

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        if (input["file_paths"] is not JsonArray pathsArray)
        {
            return ToolResult.Error("file_paths must be a list of file paths.");
        }

        // Null, empty and whitespace entries are dropped; if none remain the empty array dismisses
        // the chooser without a selection.
        string[] filePaths = pathsArray
            .Select(node => node?.GetValue<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .ToArray();

        // Errors from the OS layer, such as no chooser being open, come back as tool errors.
        try
        {
            await AgentOs.SetFileChooserFilesAsync(filePaths, cancellationToken).ConfigureAwait(false);
        }
        catch (AgentOsException ex)
        {
            return ToolResult.Error(ex.Message);
        }

        return filePaths.Length == 0
            ? "The file chooser was dismissed without selecting a file."
            : $"{filePaths.Length} file(s) selected in the file chooser:\n{string.Join("\n", filePaths)}";
    }
}

public sealed partial class WebAnswerDialogTool : WebBaseTool
{
    public const string ToolName = "answer_dialog";

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        // A missing "accept" means Cancel.
        bool accept = (bool?)input["accept"] ?? false;
        string? promptText = (string?)input["prompt_text"];

        // The dialog is read before answering because answering closes it, and its message is
        // still needed for the reply.
        WebDialog? dialog = AgentOs.OpenDialog;
        try
        {
            await AgentOs.AnswerDialogAsync(accept, promptText, cancellationToken).ConfigureAwait(false);
        }
        catch (AgentOsException ex)
        {
            return ToolResult.Error(ex.Message);
        }

        string action = accept ? "OK" : "Cancel";
        string intro = dialog is null ? "The dialog" : $"The dialog '{dialog.Message}'";
        return await WithPageNoticesAsync($"{intro} was answered with {action}.", cancellationToken).ConfigureAwait(false);
    }
}

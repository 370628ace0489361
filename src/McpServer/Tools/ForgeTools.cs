using System.ComponentModel;
using BridaVan.Projects.Forge;
using BridaVan.TestCenter.Domain;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Tools;

[McpServerToolType]
public sealed class ForgeTools(ForgeService forges)
{
    /// <summary>
    /// This method is synchronous. The session outlives the call and is reached later only through
    /// the returned id.
    /// </summary>
    [McpServerTool(Name = "start_forge", Destructive = true)]
    [Description(
        "Starts a Forge and returns its session id at once. kind test (TestForge) makes tests from a description or "
        + "from PDFs, CSVs and .mp4 videos; kind prompt (PromptForge) adds UI knowledge to a ui.md from a "
        + "description and screenshots; kind tool (ToolForge) makes a custom C# tool from a description, files and "
        + "example source. Poll get_forge: the Forge may ask questions first.")]
    public ForgeStarted StartForge(
        [Description("The project's folder path.")] string project,
        [Description("test, prompt or tool.")] string kind,
        [Description("What to make, in your words.")] string description,
        [Description("Files on this machine by absolute path: PDFs, CSVs or videos for test, screenshots for "
            + "prompt, specs or code for tool.")]
        string[]? files = null,
        [Description("tool: a folder of example source to port from.")] string example_folder = "",
        [Description("prompt: the ui.md to add to, relative to the project; empty for the tests folder's own.")]
        string ui_file = "")
    {
        // TryParse also accepts numeric strings such as "42" and yields a value outside the enum.
        // IsDefined rejects those. Case is ignored, so "Test" is accepted.
        if (!Enum.TryParse(kind, ignoreCase: true, out ForgeKind forgeKind) || !Enum.IsDefined(forgeKind))
        {
            throw new ProjectOperationException($"'{kind}' is no Forge: test, prompt or tool.");
        }

        // Empty optional strings become null and missing files become an empty array, so the
        // service gets null rather than "" for a value not given. The id comes back without
        // waiting for the Forge.
        string id = forges.Start(
            ProjectFolders.Existing(project),
            forgeKind,
            description,
            files ?? [],
            example_folder.Length > 0 ? example_folder : null,
            ui_file.Length > 0 ? ui_file : null);

        return new ForgeStarted(id);
    }

    [McpServerTool(Name = "get_forge", ReadOnly = true)]
    [Description(
        "The state of a Forge session: Verifying or Generating (poll again), NeedsAnswers with its questions, Done "
        + "with the result to save, Rejected or Failed with the reason, Saved or Discarded.")]
    public ForgeSessionState GetForge([Description("The session id start_forge returned.")] string session_id) =>
        forges.Get(session_id);

    [McpServerTool(Name = "answer_forge", Destructive = true)]
    [Description(
        "Answers the Forge's questions; it verifies again, so poll get_forge. skip true skips the current item of a "
        + "TestForge batch instead.")]
    public ForgeSessionState AnswerForge(
        [Description("The session id.")] string session_id,
        [Description("The answers to its questions, in your words.")] string answer = "",
        [Description("True to skip the current item of a TestForge batch.")] bool skip = false) =>
        forges.Answer(session_id, answer, skip);

    [McpServerTool(Name = "save_forge_result", Destructive = true)]
    [Description(
        "Saves the Forge's result into the project, as BridaVan Desktop's Forge page saves it. A TestForge batch then "
        + "goes on with its next item. Refused when the ui.md has unsaved changes in BridaVan Desktop.")]
    public Task<ForgeSessionState> SaveForgeResultAsync(
        [Description("The session id.")] string session_id,
        CancellationToken cancellationToken) =>
        forges.SaveAsync(session_id, cancellationToken);

    [McpServerTool(Name = "discard_forge", Destructive = true)]
    [Description(
        "Drops a Forge session; nothing it generated lands in the project.")]
    public ForgeSessionState DiscardForge([Description("The session id.")] string session_id) =>
        forges.Discard(session_id);
}

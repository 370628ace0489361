using BridaVan.Extending;
using BridaVan.Tools;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Tools.Default;

namespace BridaVan.Operations.Run.Engine.Tools.Default;

/// <summary>
/// The tools every run loads: the run's own resources the agent's core
/// instructions name (procedures, test data, credentials, accounts) and the
/// run's workspace for its issues.
/// </summary>
/// <remarks>
/// They come into being through <see cref="DefaultToolsSource"/>, like every
/// custom tool source does; each can be switched off in the run's
/// <c>tools.json</c> (see <see cref="ToolsConfig"/>), so the agent's core
/// instructions must not depend on any one of them being there.
/// </remarks>
public static class BuiltinDefaultTools
{
    /// <summary>
    /// The longest pause the wait tool is allowed.
    /// </summary>
    private const int MaxWaitSeconds = 120;

    /// <summary>
    /// These ids are the keys that tools.json enables by, and Entries uses the same ids so the
    /// catalog and Build stay matched.
    /// </summary>
    public const string ReadProjectFileId = "read_project_file";
    public const string ListProjectFilesId = "list_project_files";
    public const string WriteWorkspaceFileId = "write_workspace_file";
    public const string ListWorkspaceFilesId = "list_workspace_files";
    public const string ReadScratchpadId = "read_scratchpad";
    public const string WriteScratchpadId = "write_scratchpad";
    public const string WaitId = "wait";

    /// <summary>
    /// Builds new tool instances on each call, skipping every tool that the config switches off.
    /// When all are off, the list is empty.
    /// </summary>
    public static List<Tool> Build(ExtendingContext context, ToolsConfig config)
    {
        var tools = new List<Tool>();
        if (config.IsEnabled(ReadProjectFileId, ToolKind.Default))
        {
            // Project tools read from the project root, while the tools below that write or keep
            // notes use the run's workspace.
            tools.Add(new ReadFromFileTool(context.ProjectRoot));
        }

        if (config.IsEnabled(ListProjectFilesId, ToolKind.Default))
        {
            tools.Add(new ListFilesTool(context.ProjectRoot));
        }

        if (config.IsEnabled(WriteWorkspaceFileId, ToolKind.Default))
        {
            tools.Add(new WriteToFileTool(context.AgentWorkspace));
        }

        if (config.IsEnabled(ListWorkspaceFilesId, ToolKind.Default))
        {
            // The same list tool as the project listing, pointed at the workspace instead.
            tools.Add(new ListFilesTool(context.AgentWorkspace));
        }

        if (config.IsEnabled(ReadScratchpadId, ToolKind.Default))
        {
            tools.Add(new ReadScratchpadTool(context.AgentWorkspace));
        }

        if (config.IsEnabled(WriteScratchpadId, ToolKind.Default))
        {
            tools.Add(new WriteScratchpadTool(context.AgentWorkspace));
        }

        if (config.IsEnabled(WaitId, ToolKind.Default))
        {
            tools.Add(new WaitTool(maxWaitSeconds: MaxWaitSeconds));
        }

        return tools;
    }

    /// <summary>
    /// Catalog entries for default tools carry no details and no config type, and they are offered
    /// on any device.
    /// </summary>
    private static ToolCatalogEntry Entry(string id, string name, string icon, string blurb) => new(
        id, ToolKind.Default, name, icon, blurb, null, [], [ToolDevice.Universal], "");

    public static IReadOnlyList<ToolCatalogEntry> Entries { get; } =
    [
        Entry(ReadProjectFileId, "Read project file", "file-text",
            "Read a text file from the operator project folder. The agent uses this to read test data, " +
            "procedures, and credentials."),
        Entry(ListProjectFilesId, "List project files", "folder-tree",
            "List files in the operator project folder so the agent can discover test data and resources."),
        Entry(WriteWorkspaceFileId, "Write workspace file", "file-pen",
            "Write files into the run's workspace. The agent uses this for a setup's issues and for files " +
            "a test asks it to save."),
        Entry(ListWorkspaceFilesId, "List workspace files", "folder-open",
            "List files the agent has written into the run workspace."),
        Entry(ReadScratchpadId, "Read scratchpad", "notebook-text",
            "Read the run's scratchpad — notes earlier tests left for later ones."),
        Entry(WriteScratchpadId, "Write scratchpad", "notebook-pen",
            "Write notes to the run's scratchpad so later tests can pick them up — each test starts a " +
            "fresh conversation."),
        Entry(WaitId, "Wait", "clock",
            "Pause for a number of seconds between actions (e.g. to let a screen settle)."),
    ];
}

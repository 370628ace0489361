using System.ComponentModel;
using BridaVan.McpServer.Hosting;
using BridaVan.Persistence;
using BridaVan.Projects.Extending;
using BridaVan.TestCenter.Domain;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Tools;
using McpServer = ModelContextProtocol.Server.McpServer;

/// <summary>
/// The tools the BridaVan Desktop settings dialogs of a project offer: reading and changing its settings, the MCP servers
/// the agent connects, and the Tool Store's tools the runs offer.
/// </summary>
[McpServerToolType]
public sealed class SettingsTools(ProjectSettings settings)
{
	[McpServerTool(Name = "get_project_settings", ReadOnly = true), Description(
		"Reads the settings of a project's caching, reporting, in_flight_guidance and dreaming (each setting's value and what a " +
		"change accepts), its MCP servers (a header value that could be a credential reads ********), and the Tool Store's tools: " +
		"on or off, and their setup fields without secrets. The report format is the document utils/format.md: read_document and write_document.")]
	public async Task<ProjectSettingsRead> GetProjectSettingsAsync(
		[Description("The project's folder path.")] string project,
		CancellationToken cancellationToken)
	{
		// The folder is resolved once and shared by all three reads.
		ProjectRoot folder = ProjectFolders.Existing(project);
		return new(await settings.ReadAsync(folder, cancellationToken),
			ProjectMcpServers.List(folder), ProjectStoreTools.List(folder));
	}

	/// <summary>
	/// SetAsync decides when to ask. The description names turning caching or Dreaming on. The
	/// confirm flag goes with each question.
	/// </summary>
	[McpServerTool(Name = "set_project_setting", Destructive = true), Description(
		"Changes one setting of a project, by its area and name from get_project_settings. Turning caching or Dreaming on needs " +
		"the user's yes, as in BridaVan Desktop; turning them off does not. A model is provider:model-id and never a key: a provider " +
		"of your own is set up in BridaVan Desktop.")]
	public async Task<ProjectSetting> SetProjectSettingAsync(
		McpServer server,
		[Description("The project's folder path.")] string project,
		[Description("The area: caching, reporting, in_flight_guidance or dreaming.")] string area,
		[Description("The setting's name, such as enabled, cadence or model.")] string name,
		[Description("The new value, as the setting's accepts says.")] string value,
		[Description("True after the user agreed to turn caching or Dreaming on. " +
			"Counts only when your client cannot ask the user itself.")]
		bool confirm = false,
		CancellationToken cancellationToken = default) =>
		await settings.SetAsync(ProjectFolders.Existing(project), area, name, value,
			(question, token) => UserConfirmation.ConfirmAsync(server, question, confirm, token), cancellationToken);

	[McpServerTool(Name = "save_mcp_server", Destructive = true), Description(
		"Adds an MCP server to a project, or changes the one original_name names; its tools join the agent at the next run. " +
		"Pass every header: a header left out is removed, and one whose value is ******** keeps its stored value. " +
		"Name a credential as ${NAME}, a secret the user stored in BridaVan Desktop, never as its value.")]
	public async Task<McpServerEntry> SaveMcpServerAsync(
		[Description("The project's folder path.")] string project,
		[Description("The server's name, unique in the project; the agent's tools are grouped under it.")] string name,
		[Description("Where the server listens: an absolute http(s) URL.")] string url,
		[Description("sse or http (Streamable HTTP). A run detects either at the URL.")] string transport = "sse",
		[Description("The headers sent with every request, each as 'Name: value', such as 'Authorization: Bearer ${MCP_TOKEN}'.")]
		string[]? headers = null,
		[Description("Whether runs connect the server.")] bool enabled = true,
		[Description("True: a run goes on without the server when it cannot be connected, with a warning. " +
			"False: the run does not start.")]
		bool ignore_failure = true,
		[Description("The name of the server to change; empty to add one.")] string original_name = "",
		CancellationToken cancellationToken = default)
	{
		// Headers join with newlines. For example, ["Authorization: Bearer ${MCP_TOKEN}", "X-A:
		// 1"] gives "Authorization: Bearer ${MCP_TOKEN}\nX-A: 1", and no headers give "".
		McpServerDraft draft = new(name, url, string.Join('\n', headers ?? Array.Empty<string>()), ignore_failure)
		{
			// An empty name means adding a server. It is not trimmed, so " " names a server to
			// change.
			OriginalName = original_name.Length > 0 ? original_name : null,
			Transport = transport,
			Enabled = enabled
		};
		return McpServerEntry.From(await ProjectMcpServers.SaveAsync(ProjectFolders.Existing(project), draft, cancellationToken));
	}

	[McpServerTool(Name = "remove_mcp_server", Destructive = true), Description(
		"Removes an MCP server from a project, after the user agreed; its tools leave the agent at the next run.")]
	public async Task<string> RemoveMcpServerAsync(
		McpServer server,
		[Description("The project's folder path.")] string project,
		[Description("The server's name, from get_project_settings.")] string name,
		[Description("True after the user agreed to the removal. Counts only when your client cannot ask the user itself.")]
		bool confirm = false,
		CancellationToken cancellationToken = default)
	{
		// RemoveAsync decides when to ask, and every question carries the confirm flag.
		await ProjectMcpServers.RemoveAsync(ProjectFolders.Existing(project), name,
			(question, token) => UserConfirmation.ConfirmAsync(server, question, confirm, token), cancellationToken);
		return $"Removed the MCP server {name}.";
	}

	/// <summary>
	/// No config gives an empty dictionary, so only enabled changes.
	/// </summary>
	[McpServerTool(Name = "set_store_tool", Destructive = true), Description(
		"Switches a Tool Store tool on or off for a project and changes its setup fields, by the ids and keys get_project_settings lists. " +
		"A tool that is on needs its required fields. A secret field is set up by the user in BridaVan Desktop and refused here.")]
	public async Task<StoreToolEntry> SetStoreToolAsync(
		[Description("The project's folder path.")] string project,
		[Description("The tool's id, such as sql_database.")] string tool_id,
		[Description("Whether the project's runs offer the tool to the agent.")] bool enabled,
		[Description("The setup fields to change, each as 'key=value', such as 'maxRows=50'; an empty value clears a field, " +
			"and fields left out keep their values.")]
		string[]? config = null,
		CancellationToken cancellationToken = default) =>
		await ProjectStoreTools.SetAsync(ProjectFolders.Existing(project), tool_id, enabled, Changes(config ?? []), cancellationToken);

	/// <summary>The 'key=value' entries as a dictionary; an empty value clears its field.</summary>
	private static Dictionary<string, string> Changes(string[] entries)
	{
		// Keys are compared ignoring case. A later duplicate overwrites an earlier one.
		Dictionary<string, string> changes = new(StringComparer.OrdinalIgnoreCase);
		foreach (string entry in entries)
		{
			// The split is at the first '=', so a value may hold '='. -1 means there is no '=', 0
			// an empty key, and both are refused.
			int split = entry.IndexOf('=', StringComparison.Ordinal);
			if (split <= 0)
			{
				throw new ArgumentException($"A config entry is 'key=value', not '{entry}'.");
			}
			// Values are kept as given, untrimmed, with no 'none' mapping. "maxRows=50" gives
			// "50", and "maxRows=" gives "", which clears the field.
			changes[entry[..split].Trim()] = entry[(split + 1)..];
		}
		return changes;
	}
}

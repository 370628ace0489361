using System.ComponentModel;
using BridaVan.McpServer.Hosting;
using BridaVan.TestCenter.Domain;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Tools;
using McpServer = ModelContextProtocol.Server.McpServer;

/// <summary>
/// The tools the BridaVan Desktop first steps offer for a project, creating one and opening one a folder makes BridaVan treat as a project.
/// </summary>
[McpServerToolType]
public sealed class ProjectTools(ProjectCreation creation)
{
	/// <summary>The templates, by the name the tools take.</summary>
	private static readonly IReadOnlyDictionary<string, ProjectTemplateKind> Templates =
		new Dictionary<string, ProjectTemplateKind>(StringComparer.OrdinalIgnoreCase)
		{
			["blank"] = ProjectTemplateKind.Blank,
			["first_steps"] = ProjectTemplateKind.FirstSteps
		};

	[McpServerTool(Name = "create_project", Destructive = true), Description(
		"Creates an BridaVan project in a folder, which is made when it does not exist, and adds it to BridaVan Desktop's recent " +
		"projects. The template blank writes UI information, rules, setup, teardown and one empty test. first_steps writes the " +
		"example project that tests the BridaVan website, with its devices: a web browser first, this computer, an Android emulator and, on " +
		"macOS, an iOS simulator. Files that exist stay as they are.")]
	public async Task<ProjectOpened> CreateProjectAsync(
		[Description("The new project's folder, as a full path.")] string path,
		[Description("The template: blank or first_steps.")] string template = "blank")
	{
		// The lookup trims and ignores case, so " First_Steps " finds first_steps.
		if (!Templates.TryGetValue(template.Trim(), out ProjectTemplateKind kind))
		{
			throw ProjectOperationException.Refused(ProjectRefusal.InvalidValue,
				$"There is no template '{template}'. Use {string.Join(" or ", Templates.Keys)}.");
		}
		// A created project always passes true where open_project passes whether the folder needed
		// setting up.
		return new ProjectOpened(await creation.CreateAsync(path, kind), true);
	}

	[McpServerTool(Name = "open_project", Destructive = true), Description(
		"Opens a folder as an BridaVan project: adds it to BridaVan Desktop's recent projects, so list_projects shows it. " +
		"A folder that is no BridaVan project yet is set up only after the user agrees; BridaVan then adds only the files it needs.")]
	public async Task<ProjectOpened> OpenProjectAsync(
		McpServer server,
		[Description("The project's folder, as a full path.")] string path,
		[Description("True after the user agreed to set up a folder that is no BridaVan project yet. " +
			"Counts only when your client cannot ask the user itself.")]
		bool confirm = false,
		CancellationToken cancellationToken = default)
	{
		string folder = ProjectCreation.Existing(path);
		// The check comes before the question, so a folder that is already a project opens without
		// asking.
		bool setUp = ProjectCreation.NeedsSetUp(folder);
		if (setUp)
		{
			// The confirmation comes before OpenAsync, which adds the files.
			await UserConfirmation.ConfirmAsync(server, $"Set up {folder} as an BridaVan project?", confirm, cancellationToken);
		}
		return new ProjectOpened(await creation.OpenAsync(folder, setUp), setUp);
	}
}

using System;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.Devices.DeviceCenter.Services.Onboarding;
using BridaVan.Shared;
using BridaVan.Shared.Onboarding;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.UI.Components.Pages;

/// <summary>
/// Start a fresh project from a built-in template — the template lands in a new
/// subfolder of a folder you pick, becomes the open project and the active Device profile
/// follows it; then the Dashboard. The template flavour of the New Project flow; tolerates
/// nothing surprising. <c>?template=</c> names the kind to start from — a direct link in,
/// a favourite, or a pick on the onboarding index.
/// </summary>
[Route("/project/new")]
public class ProjectNew : ComponentBase {
	[Inject] private ToastService Toast { get; set; } = null!;
	[Inject] private NavigationManager Nav { get; set; } = null!;
	[Inject] private OnboardingJourney Journey { get; set; } = null!;
	[Inject] private TemplateProjectService TemplateProjects { get; set; } = null!;
	[Inject] private ProjectManager Project { get; set; } = null!;

	/// <summary>
	/// Matched case-insensitively against the template kinds, so "askai" and "AskAi" pick the same
	/// template.
	/// </summary>
	[SupplyParameterFromQuery(Name = "template")]
	public string? TemplateKind { get; set; }

	/// <summary>The switch landed on a folder the OS won't let this app track — tell them, and how to fix it.</summary>
	private string? _accessDenied;

	/// <summary>The template the link names; none at all when the name is unknown.</summary>
	private ProjectTemplate? Chosen =>
		Enum.TryParse(TemplateKind, true, out ProjectTemplateKind kind)
			? ProjectTemplate.All.FirstOrDefault(t => t.Kind == kind)
			: null;

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
		__builder.OpenComponent<PageTitle>(0);
		__builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
			__builder2.AddContent(2, "Start from a template");
		}
		));
		__builder.CloseComponent();
		__builder.AddMarkupContent(3, "\n\n");
		__builder.OpenComponent<global::BridaVan.TestCenter.Components.TemplateChoiceEditor>(4);
		__builder.AddComponentParameter(5, "Template", Chosen);
		// Asked for again on each render rather than cached.
		__builder.AddComponentParameter(6, "SuggestedLocation", Project.SuggestedInitialDirectory());
		__builder.AddComponentParameter(7, "OnCreate", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<(global::BridaVan.TestCenter.Domain.ProjectTemplate, string)>(this, CreateAsync));
		__builder.AddComponentParameter(8, "OnCancel", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => Nav.NavigateTo("/")));
		__builder.CloseComponent();
		__builder.AddMarkupContent(9, "\n");
		__builder.OpenComponent<global::BridaVan.TestCenter.Components.FolderAccessDeniedDialog>(10);
		// Null keeps the dialog shut; any folder path opens it, and closing clears it back to
		// null.
		__builder.AddComponentParameter(11, "Folder", _accessDenied);
		__builder.AddComponentParameter(12, "OnClose", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => { _accessDenied = null; }));
		__builder.CloseComponent();
	}

	/// <summary>
	/// Create the project, open it (the active Device profile follows), report and land on
	/// the Dashboard. An Ask AI template swaps in its own demo project instead — its own
	/// profile, onboarding stamp, and a chat that says so.
	/// </summary>
	private async Task CreateAsync((ProjectTemplate Template, string Location) choice) {
		try {
			// The folder must exist before either branch writes into it.
			ProjectCreation.CreateFolder(choice.Location);
			// The Ask AI kind never goes through CreateFromTemplateAsync; it builds its own
			// project and restarts onboarding.
			if (choice.Template.Kind == ProjectTemplateKind.AskAi) {
			await TemplateProjects.CreateAsync(choice.Location); // the Ask AI project, its profile, stamped
			// Must follow project creation, since the journey restarts on the project just
			// written.
			await Journey.RestartForDemoAsync(choice.Location); // off the old journey, onto the new one's chat
		} else {
			await (choice.Template.Kind == ProjectTemplateKind.Demo ? TemplateProjects.CreateAsync(choice.Location) : Project.CreateFromTemplateAsync(choice.Location));
		}
		// Reads the name after creation, so it names the newly opened project; it shows blank if
		// none is open.
		Toast.Success($"Created {Project.Current?.Name} from the {choice.Template.Name} template");
			// Navigation happens only on success; any caught failure leaves the person on this
			// page.
			Nav.NavigateTo("/dashboard");
		} catch (ProjectOperationException ex) when (ex.IsAccessDenied) {
			_accessDenied = ex.Folder; // a pop-up the person must act on — not a forgotten toast
		} catch (Exception ex) when (Boundary.Tolerates(ex)) {
			Toast.Error(ex.Message, "Couldn't create the project from the template");
		}
	}
}

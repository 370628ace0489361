using BridaVan.TestCenter.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.UI.Components.Pages;

/// <summary>
/// Clone a Git repository holding a test project into a local folder — a New Project
/// flavour.
/// </summary>
[Route("/project/clone")]
public class ProjectClone : ComponentBase {
	/// <summary>
	/// Set by injection before any render, so the callbacks below can use it without a null check.
	/// </summary>
	[Inject] private NavigationManager Nav { get; set; } = null!;

	/// <summary>
	/// The page holds no state of its own; the editor does the cloning and this only routes its
	/// outcome.
	/// </summary>
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
		__builder.OpenComponent<PageTitle>(0);
		__builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
			__builder2.AddContent(2, "Clone from Git");
		}
		));
		__builder.CloseComponent();
		__builder.AddMarkupContent(3, "\n\n");
		// Closing without a clone returns to the start page; a finished clone goes to the
		// Dashboard. The editor decides which callback fires.
		__builder.OpenComponent<global::BridaVan.TestCenter.Components.GitCloneEditor>(4);
		__builder.AddComponentParameter(5, "OnClose", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => Nav.NavigateTo("/")));
		__builder.AddComponentParameter(6, "OnCloned", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => Nav.NavigateTo("/dashboard")));
		__builder.CloseComponent();
	}
}

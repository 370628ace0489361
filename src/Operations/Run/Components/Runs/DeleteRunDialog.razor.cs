using BridaVan.DesignSystem.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Confirms deleting one run's whole folder.
/// </summary>
public class DeleteRunDialog : ComponentBase
{
	/// <summary>
	/// The run to delete, or null when the dialog is closed.
	/// </summary>
	[Parameter]
	public RunSummary? Run { get; set; }

	/// <summary>
	/// Deletes the run's folder.
	/// </summary>
	[Parameter]
	public EventCallback OnConfirm { get; set; }

	/// <summary>
	/// Closes the dialog without deleting anything.
	/// </summary>
	[Parameter]
	public EventCallback OnDismiss { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		// Read once so the null check and every parameter below see the same run even if the
		// parameter is replaced mid-render.
		var run = Run;

		// A null run renders nothing, which is how the parent closes the dialog; the dialog itself
		// is always passed Open as true.
		if (run is not null)
		{
			__builder.OpenComponent<ConfirmDialog>(0);
			__builder.AddComponentParameter(1, "Open", true);
			__builder.AddComponentParameter(2, "Title", "Delete run " + run.DisplayName + "?");
			// The description names the folder relative to agent_workspace, so it shows the path
			// that OnConfirm is expected to remove.
			__builder.AddComponentParameter(3, "Description", "Removes agent_workspace/" + run.Folder + " with all reports and screenshots.");
			__builder.AddComponentParameter(4, "ConfirmText", "Delete");
			__builder.AddComponentParameter(5, "BusyText", "Deleting…");
			__builder.AddComponentParameter(6, "Destructive", true);
			__builder.AddComponentParameter(7, "Irreversible", true);
			__builder.AddComponentParameter(8, "OnConfirm", EventCallback.Factory.Create(this, OnConfirm));
			__builder.AddComponentParameter(9, "OnCancel", EventCallback.Factory.Create(this, OnDismiss));
			__builder.CloseComponent();
		}
	}
}

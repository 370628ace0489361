using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Runs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Right-click menu on one run row. Rerun all, rerun failed, generate missing reports, open the
/// folder, delete.
/// </summary>
public class RunContextMenu : ComponentBase
{
	/// <summary>
	/// Caption for the rerun-all item, by whether the run came from a test plan.
	/// </summary>
	private string RerunAllHint => Run.Plan is { Length: > 0 }
		? "Run this test plan again, on the same device"
		: "Run everything this run ran again, on the same device";

	/// <summary>
	/// The run this menu was opened on.
	/// </summary>
	[Parameter, EditorRequired]
	public RunSummary Run { get; set; } = null!;

	/// <summary>
	/// Pointer position the parent element is positioned at.
	/// </summary>
	[Parameter]
	public double X { get; set; }

	/// <summary>
	/// Pointer position the parent element is positioned at.
	/// </summary>
	[Parameter]
	public double Y { get; set; }

	/// <summary>
	/// Whether "Rerun all" is enabled, with the reason why not.
	/// </summary>
	[Parameter, EditorRequired]
	public RerunRoute RerunAll { get; set; } = null!;

	/// <summary>
	/// As <see cref="RerunAll"/>.
	/// </summary>
	[Parameter, EditorRequired]
	public RerunRoute RerunFailed { get; set; } = null!;

	/// <summary>
	/// Whether the run's reports can be generated again (its conversations transcripts were kept).
	/// </summary>
	[Parameter]
	public bool CanGenerateReports { get; set; }

	/// <summary>
	/// Each callback only reports the click; the parent does the work and closes the menu.
	/// </summary>
	[Parameter]
	public EventCallback OnGenerateReports { get; set; }

	[Parameter]
	public EventCallback OnRerunAll { get; set; }
	[Parameter]
	public EventCallback OnRerunFailed { get; set; }
	[Parameter]
	public EventCallback OnOpenFolder { get; set; }
	[Parameter]
	public EventCallback OnDelete { get; set; }
	[Parameter]
	public EventCallback OnClose { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<ContextMenu>(0);
		__builder.AddComponentParameter(1, "X", X);
		__builder.AddComponentParameter(2, "Y", Y);
		__builder.AddComponentParameter(3, "Label", Run.DisplayName);
		__builder.AddComponentParameter(4, "Wide", true);
		__builder.AddComponentParameter(5, "OnClose", EventCallback.Factory.Create(this, OnClose));
		__builder.AddAttribute(6, "ChildContent", (RenderFragment)(__builder2 =>
		{
			__builder2.OpenComponent<ContextMenuItem>(7);
			__builder2.AddComponentParameter(8, "Icon", "rotate-ccw");
			// Disabling and the tooltip both test for Refused, so a disabled item always shows
			// why.
			__builder2.AddComponentParameter(9, "Disabled", RerunAll is RerunRoute.Refused);
			__builder2.AddComponentParameter(10, "title", RerunAll is RerunRoute.Refused refusedAll ? refusedAll.Reason : RerunAllHint);
			__builder2.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRerunAll));
			__builder2.AddAttribute(12, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(13, "Rerun all")));
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(14, "\n    ");
			__builder2.OpenComponent<ContextMenuItem>(15);
			__builder2.AddComponentParameter(16, "Icon", "redo-2");
			__builder2.AddComponentParameter(17, "Disabled", RerunFailed is RerunRoute.Refused);
			// Rerun failed has one fixed hint, unlike rerun all, whose hint depends on the plan.
			__builder2.AddComponentParameter(18, "title", RerunFailed is RerunRoute.Refused refusedFailed ? refusedFailed.Reason : "Run only the failed and broken tests again, on the same device");
			__builder2.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRerunFailed));
			__builder2.AddAttribute(20, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(21, "Rerun only failed")));
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(22, "\n    ");
			__builder2.OpenComponent<ContextMenuItem>(23);
			__builder2.AddComponentParameter(24, "Icon", "file-plus-2");
			__builder2.AddComponentParameter(25, "Disabled", !CanGenerateReports);
			__builder2.AddComponentParameter(26, "title", CanGenerateReports
				? "Write the execution report of every test that has none yet"
				: "This run kept no conversation, so no report can be written");
			__builder2.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnGenerateReports));
			__builder2.AddAttribute(28, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(29, "Generate missing execution reports")));
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(30, "\n    ");
			// Opening the folder has no condition and is always enabled.
			__builder2.OpenComponent<ContextMenuItem>(31);
			__builder2.AddComponentParameter(32, "Icon", "external-link");
			__builder2.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenFolder));
			__builder2.AddAttribute(34, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(35, "Open in file manager")));
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(36, "\n    ");
			// The separator sets delete apart from the harmless actions.
			__builder2.OpenComponent<ContextMenuSeparator>(37);
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(38, "\n    ");
			__builder2.OpenComponent<ContextMenuItem>(39);
			__builder2.AddComponentParameter(40, "Icon", "trash-2");
			__builder2.AddComponentParameter(41, "Destructive", true);
			__builder2.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDelete));
			// The ellipsis signals that delete asks for confirmation before it acts.
			__builder2.AddAttribute(43, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddMarkupContent(44, "Delete run…")));
			__builder2.CloseComponent();
		}));
		__builder.CloseComponent();
	}
}

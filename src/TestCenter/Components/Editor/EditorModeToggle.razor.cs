using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Editor;

/// <summary>
/// Edit (live editing, default) ⇄ Source (raw Markdown) — the editor's mode switch, drawn as a
/// <see cref="SegmentedControl{TValue}"/> with two options.
/// </summary>
public class EditorModeToggle : ComponentBase
{
	/// <summary>
	/// False is Edit and true is Source, so the bound Source flag maps straight onto the selected
	/// option.
	/// </summary>
	static readonly IReadOnlyList<Choice<bool>> Modes =
	[
		new Choice<bool>(false, "Edit",   Description: "Live editing — click a block to edit it in place"),
		new Choice<bool>(true,  "Source", Description: "Raw Markdown source"),
	];

	[Parameter] public bool Source { get; set; }

	[Parameter] public EventCallback<bool> SourceChanged { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<SegmentedControl<bool>>(0);
		__builder.AddComponentParameter(1, "Options", Modes);
		__builder.AddComponentParameter(2, "Value", Source);
		// Forwards the control's change to SourceChanged with this component as receiver, so
		// two-way binding on Source works from the parent.
		__builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, SourceChanged));
		__builder.AddComponentParameter(4, "AriaLabel", "Editor mode");
		__builder.CloseComponent();
	}
}

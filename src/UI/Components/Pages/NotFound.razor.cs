using System.Diagnostics.CodeAnalysis;
using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.UI.Components.Pages;

[SuppressMessage(
	"Design",
	"CA1062:Validate arguments of public methods",
	Justification = "Standard components contain too much code."
), Route("/not-found")]
public class NotFound : ComponentBase
{
	/// <summary>
	/// Sequence numbers are literal and ascend through the whole method, nested fragments included.
	/// Blazor's diffing pairs frames by these numbers, so reusing or reordering one makes updates
	/// patch the wrong frames.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// PageTitle sets the browser tab title and does not render into the page body.
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
		{
			titleBuilder.AddContent(2, "Not Found");
		}));
		builder.CloseComponent();
		builder.AddMarkupContent(3, "\n\n");
		builder.OpenComponent<PageColumn>(4);
		builder.AddAttribute(5, "ChildContent", (RenderFragment)(columnBuilder =>
		{
			columnBuilder.OpenComponent<BbEmpty>(6);
			columnBuilder.AddComponentParameter(7, "Title", "Page not found");
			columnBuilder.AddComponentParameter(8, "Description", "The content you are looking for does not exist.");
			columnBuilder.AddAttribute(9, "Icon", (RenderFragment)(iconBuilder =>
			{
				iconBuilder.OpenComponent<LucideIcon>(10);
				iconBuilder.AddComponentParameter(11, "Name", "file-question-mark");
				iconBuilder.AddComponentParameter(12, "Size", 28);
				iconBuilder.CloseComponent();
			}));
			columnBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(contentBuilder =>
			{
				contentBuilder.OpenComponent<BbButton>(14);
				contentBuilder.AddComponentParameter(15, "Variant", ButtonVariant.Outline);
				// Href makes the button navigate to the application root.
				contentBuilder.AddComponentParameter(16, "Href", "/");
				contentBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(buttonBuilder =>
				{
					buttonBuilder.OpenComponent<LucideIcon>(18);
					buttonBuilder.AddComponentParameter(19, "Name", "house");
					buttonBuilder.AddComponentParameter(20, "Size", 16);
					buttonBuilder.CloseComponent();
					buttonBuilder.AddMarkupContent(21, "\n                Back to Home\n            ");
				}));
				contentBuilder.CloseComponent();
			}));
			columnBuilder.CloseComponent();
		}));
		builder.CloseComponent();
	}
}

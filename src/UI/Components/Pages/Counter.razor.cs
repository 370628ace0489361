namespace BridaVan.UI.Components.Pages;

using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

[Route("/counter")]
public class Counter : ComponentBase
{
	/// <summary>
	/// Starts at zero for each component instance.
	/// </summary>
	private int currentCount;

	/// <summary>
	/// Sequence numbers mark fixed source positions so the renderer can diff trees between renders;
	/// keep each one unique and constant, never computed at runtime.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Counter")));
		builder.CloseComponent();
		builder.AddMarkupContent(3, "\n\n");
		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "container mx-auto p-6 max-w-md");
		builder.OpenComponent<BbCard>(6);
		builder.AddAttribute(7, "ChildContent", (RenderFragment)(card =>
		{
			card.OpenComponent<BbCardHeader>(8);
			card.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
			{
				header.OpenComponent<BbCardTitle>(10);
				header.AddAttribute(11, "ChildContent", (RenderFragment)(cardTitle => cardTitle.AddContent(12, "Counter")));
				header.CloseComponent();
				header.AddMarkupContent(13, "\n            ");
				header.OpenComponent<BbCardDescription>(14);
				header.AddAttribute(15, "ChildContent", (RenderFragment)(description => description.AddContent(16, "A simple interactive counter demo")));
				header.CloseComponent();
			}));
			card.CloseComponent();
			card.AddMarkupContent(17, "\n        ");
			card.OpenComponent<BbCardContent>(18);
			card.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
			{
				content.OpenElement(20, "p");
				content.AddAttribute(21, "class", "text-4xl font-bold text-center py-6");
				// The status role makes assistive technology announce each new count.
				content.AddAttribute(22, "role", "status");
				content.AddContent(23, currentCount);
				content.CloseElement();
			}));
			card.CloseComponent();
			card.AddMarkupContent(24, "\n        ");
			card.OpenComponent<BbCardFooter>(25);
			card.AddComponentParameter(26, "Class", "flex justify-center");
			card.AddAttribute(27, "ChildContent", (RenderFragment)(footer =>
			{
				footer.OpenComponent<BbButton>(28);
				// Passing this as the receiver makes Blazor re-render this component after each
				// click, so the new count shows without calling StateHasChanged.
				footer.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, IncrementCount));
				footer.AddAttribute(30, "ChildContent", (RenderFragment)(button =>
				{
					button.OpenComponent<LucideIcon>(31);
					button.AddComponentParameter(32, "Name", "plus");
					button.AddComponentParameter(33, "Size", 16);
					button.CloseComponent();
					button.AddMarkupContent(34, "\n                ");
					button.AddMarkupContent(35, "<span>Click me</span>");
				}));
				footer.CloseComponent();
			}));
			card.CloseComponent();
		}));
		builder.CloseComponent();
		builder.CloseElement();
	}

	private void IncrementCount()
	{
		// In the default unchecked context, going past int.MaxValue wraps to int.MinValue.
		currentCount++;
	}
}

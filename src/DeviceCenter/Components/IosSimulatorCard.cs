using BridaVan.Tools.Ios;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DeviceCenter.Components;

/// <summary>
/// One running iOS simulator on the Sources page: name + OS + UDID, and one button to save it into the
/// project as a reusable device profile.
/// </summary>
public class IosSimulatorCard : ComponentBase
{
    /// <summary>The simulator (as reported by <c>IdbCompanion.ListTargetsAsync</c>).</summary>
    [Parameter, EditorRequired]
    public IdbTarget Target { get; set; } = null!;

    /// <summary>A profile binding this simulator already exists in the project.</summary>
    [Parameter]
    public bool HasProfile { get; set; }

    /// <summary>Disables the action (another action is running, or there's no active project to save into).</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Invoked to save the simulator as a profile — the parent builds the profile + deals with the outcome UI.</summary>
    [Parameter]
    public EventCallback<IdbTarget> OnAddProfile { get; set; }

    /// <summary>
    /// Renders the card by hand with fixed sequence numbers, so each number must stay unique and
    /// keep its place in the tree; renumbering or reusing one makes Blazor's diffing mismatch
    /// frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCard>(0);
        builder.AddComponentParameter(1, "Class", "p-3 flex flex-col gap-2 w-80 shrink-0");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(3, "div");
            card.AddAttribute(4, "class", "flex items-start gap-2");

            card.OpenElement(5, "div");
            card.AddAttribute(6, "class", "mt-0.5 inline-flex h-8 w-8 items-center justify-center rounded-md bg-muted/40 border");
            card.OpenComponent<LucideIcon>(7);
            card.AddComponentParameter(8, "Name", "tablet-smartphone");
            card.AddComponentParameter(9, "Size", 16);
            card.AddComponentParameter(10, "Class", "text-muted-foreground");
            card.CloseComponent();
            card.CloseElement();
            // Whitespace-only markup between blocks stands in for the layout gaps a Razor template
            // would have emitted; it carries no content.
            card.AddMarkupContent(11, "\n        ");

            card.OpenElement(12, "div");
            card.AddAttribute(13, "class", "flex-1 min-w-0");
            card.OpenElement(14, "div");
            card.AddAttribute(15, "class", "flex items-center gap-2");
            // The green dot always reads "booted" because the section only passes booted
            // simulators to this card.
            card.AddMarkupContent(16, "<span class=\"inline-flex h-2 w-2 rounded-full bg-emerald-500\" role=\"img\" aria-label=\"booted\" title=\"booted\"></span>\n                ");
            card.OpenElement(17, "span");
            card.AddAttribute(18, "class", "text-sm font-medium truncate");
            // Long names and identifiers are cut off by the truncate class, which needs the
            // min-w-0 parent to shrink inside the fixed-width card.
            card.AddContent(19, Target.Name);
            card.CloseElement();
            card.CloseElement();
            card.AddMarkupContent(20, "\n            ");
            card.OpenElement(21, "div");
            card.AddAttribute(22, "class", "mt-1 text-[11px] font-mono text-muted-foreground truncate");
            card.AddContent(23, Target.OsVersion);
            card.AddMarkupContent(24, " · ");
            card.AddContent(25, Target.Udid);
            card.CloseElement();
            card.CloseElement();

            card.CloseElement();
            card.AddMarkupContent(26, "\n\n    ");

            card.OpenElement(27, "div");
            card.AddAttribute(28, "class", "flex items-center gap-2 pt-1");
            // Once a profile for this UDID exists, the button is swapped for a static "profile
            // added" note, so the same simulator cannot be saved twice from this card.
            if (!HasProfile)
            {
                card.OpenComponent<BbButton>(29);
                card.AddComponentParameter(30, "Variant", ButtonVariant.Default);
                card.AddComponentParameter(31, "Size", ButtonSize.Default);
                // The button stays visible but inert while disabled, so the card keeps its layout
                // whether or not saving is possible.
                card.AddComponentParameter(32, "Disabled", Disabled);
                card.AddComponentParameter(33, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAddProfile.InvokeAsync(Target)));
                card.AddAttribute(34, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<LucideIcon>(35);
                    button.AddComponentParameter(36, "Name", "plus");
                    button.AddComponentParameter(37, "Size", 13);
                    button.AddComponentParameter(38, "Class", "mr-1.5");
                    button.CloseComponent();
                    button.AddMarkupContent(39, "\n                Add as profile\n            ");
                }));
                card.CloseComponent();
            }
            else
            {
                // Sequence numbers in this branch differ from those in the button branch, so
                // switching between them replaces the subtree instead of patching it.
                card.OpenElement(40, "span");
                card.AddAttribute(41, "class", "text-[11px] text-muted-foreground flex items-center gap-1");
                card.OpenComponent<LucideIcon>(42);
                card.AddComponentParameter(43, "Name", "circle-check-big");
                card.AddComponentParameter(44, "Size", 12);
                card.AddComponentParameter(45, "Class", "text-emerald-600");
                card.CloseComponent();
                card.AddMarkupContent(46, "\n                profile added\n            ");
                card.CloseElement();
            }
            card.CloseElement();
        }));
        builder.CloseComponent();
    }
}

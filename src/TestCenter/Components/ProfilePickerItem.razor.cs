using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BridaVan.Devices.Declarations;
using BlazorBlueprint.Icons.Lucide.Components;


namespace BridaVan.TestCenter.Components;

public class ProfilePickerItem : ComponentBase
{
    [Parameter, EditorRequired]
    public Profile Profile { get; set; } = null!;

    [Parameter]
    public bool IsActive { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers stay fixed literals so Blazor's diff can match nodes between renders;
        // the optional description and check mark have their own numbers and must not be
        // renumbered.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-start gap-2 min-w-[260px]");

        builder.OpenComponent<LucideIcon>(2);
        // A profile without an icon falls back to "monitor".
        builder.AddComponentParameter(3, "Name", Profile.Icon ?? "monitor");
        builder.AddComponentParameter(4, "Size", 14);
        builder.AddComponentParameter(5, "Class", "shrink-0 mt-0.5 " + (IsActive ? "text-primary" : "text-muted-foreground"));
        builder.CloseComponent();

        builder.AddMarkupContent(6, "\n    ");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "flex-1 min-w-0");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "text-sm font-medium");
        builder.AddContent(11, Profile.Name);
        builder.CloseElement();

        var description = Profile.Description;
        // A null or empty description renders no element at all.
        if (!string.IsNullOrEmpty(description))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "text-xs text-muted-foreground");
            builder.AddContent(14, description);
            builder.CloseElement();
        }

        builder.CloseElement();

        // Only the active profile gets the check mark.
        if (IsActive)
        {
            builder.OpenComponent<LucideIcon>(15);
            builder.AddComponentParameter(16, "Name", "circle-check-big");
            builder.AddComponentParameter(17, "Size", 14);
            builder.AddComponentParameter(18, "Class", "shrink-0 mt-0.5 text-primary");
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}

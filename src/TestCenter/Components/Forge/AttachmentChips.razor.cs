using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVan.TestCenter.Services.Forge;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Forge;

/// <summary>
/// A row of dismissible chips for attached files —
/// image, text and video are the accepted kinds.
/// Shared by the compose card and the round history,
/// so an attachment reads the same in both.
/// </summary>
public class AttachmentChips : ComponentBase
{
    /// <summary>
    /// Holds the per-attachment click handlers, so each remove button carries its own file name
    /// rather than sharing one closure over the loop variable.
    /// </summary>
    private readonly LoopHandlers _loop = new();

    /// <summary>
    /// The attachments, in the order they were picked.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<ForgeAttachment> Attachments { get; set; } = [];

    /// <summary>
    /// Disables removing a chip — the round is underway.
    /// </summary>
    [Parameter]
    public bool Locked { get; set; }

    /// <summary>
    /// A chip's remove button was clicked, carrying the file name.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnRemove { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty list renders no element at all, not an empty list with a label, so the host
        // needs no check of its own.
        if (Attachments.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "flex flex-wrap gap-1.5");
        builder.AddAttribute(2, "aria-label", "Attached files");
        // Sequence numbers inside the loop repeat for every item; Blazor diffs the chips by
        // position, since no key is set.
        foreach (var attachment in Attachments)
        {
            builder.OpenElement(3, "li");
            builder.AddAttribute(4, "class", "max-w-full");
            builder.OpenComponent<BbBadge>(5);
            builder.AddComponentParameter(6, "Variant", BadgeVariant.Outline);
            builder.AddComponentParameter(7, "Class", "max-w-full gap-1.5 pr-0.5 font-normal");
            // The lambda captures this iteration's attachment, so each badge renders its own chip.
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(chip => RenderChip(chip, attachment)));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Sequence numbers continue from the outer tree only for readability; the chip content is a
    /// separate fragment with its own numbering.
    /// </summary>
    private void RenderChip(RenderTreeBuilder chip, ForgeAttachment attachment)
    {
        chip.OpenComponent<LucideIcon>(9);
        chip.AddComponentParameter(10, "Name", IconFor(attachment));
        chip.AddComponentParameter(11, "Size", 12);
        chip.AddComponentParameter(12, "Class", "text-muted-foreground shrink-0");
        chip.CloseComponent();
        chip.AddMarkupContent(13, "\n                ");

        chip.OpenElement(14, "span");
        chip.AddAttribute(15, "class", "font-mono truncate");
        // The title carries the full name, because the visible span truncates long names.
        chip.AddAttribute(16, "title", attachment.Name);
        chip.AddContent(17, attachment.Name);
        chip.CloseElement();
        chip.AddMarkupContent(18, "\n                ");

        chip.OpenElement(19, "span");
        chip.AddAttribute(20, "class", "text-muted-foreground shrink-0");
        chip.AddContent(21, attachment.SizeLabel);
        chip.CloseElement();
        chip.AddMarkupContent(22, "\n                ");

        chip.OpenComponent<BbButton>(23);
        chip.AddComponentParameter(24, "Variant", ButtonVariant.Ghost);
        chip.AddComponentParameter(25, "Size", ButtonSize.IconSmall);
        chip.AddComponentParameter(26, "Class", "h-4 w-4 text-muted-foreground");
        // Only the button is disabled while locked; the chip stays visible.
        chip.AddComponentParameter(27, "Disabled", Locked);
        // The accessible label names the file, since every remove button shows the same icon.
        chip.AddComponentParameter(28, "AriaLabel", "Remove " + attachment.Name);
        chip.AddComponentParameter(29, "title", "Remove");
        chip.AddComponentParameter(
            30,
            "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(attachment.Name, RemoveAsync))
        );
        chip.AddAttribute(31, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<LucideIcon>(32);
            button.AddComponentParameter(33, "Name", "x");
            button.AddComponentParameter(34, "Size", 10);
            button.CloseComponent();
        }));
        chip.CloseComponent();
    }

    private Task RemoveAsync(string name) => OnRemove.InvokeAsync(name);

    /// <summary>
    /// The icon for what an attachment is, by the same kinds TestForge takes:
    /// a video is frames, an image is shown whole, everything else is text.
    /// </summary>
    private static string IconFor(ForgeAttachment attachment) => attachment switch
    {
        ImageAttachment => "image",
        VideoAttachment => "film",
        _ => "file-text",
    };
}

using BridaVan.Operations.Run.Models;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.ConversationLog;

/// <summary>
/// Renders one in-flight guidance check. A failed check (non-blank Error) takes precedence over the
/// OnTrack verdict.
/// </summary>
public class GuidanceNotice : ComponentBase
{
    [Parameter, EditorRequired]
    public GuidanceNoticeItem Item { get; set; } = null!;

    private bool IsError => !string.IsNullOrWhiteSpace(Item.Error);

    /// <summary>
    /// Off track only counts when the check itself did not fail, so an errored check always shows
    /// as "warn".
    /// </summary>
    private bool IsOffTrack => !IsError && Item.OnTrack is false;

    private string KindClass =>
        IsError ? "warn" :
        IsOffTrack ? "off" :
        "ok";

    /// <summary>
    /// A null OnTrack with no error gives an empty label, but the verdict span is still rendered.
    /// </summary>
    private string VerdictLabel =>
        IsError ? "Check failed" :
        Item.OnTrack is true ? "On track" :
        Item.OnTrack is false ? "Off track" :
        "";

    /// <summary>
    /// On error the rationale is hidden and the error text shown in its place.
    /// </summary>
    private string BodyText => IsError ? Item.Error! : Item.Rationale;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cl-guidance cl-guidance--" + KindClass);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cl-guidance__head");
        builder.OpenComponent<LucideIcon>(4);
        builder.AddComponentParameter(5, "Name", "compass");
        builder.AddComponentParameter(6, "Size", 13);
        builder.AddComponentParameter(7, "Class", "cl-guidance__icon");
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\n        ");
        builder.AddMarkupContent(9, "<span class=\"cl-guidance__label\">In-Flight Guidance</span>\n        ");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "cl-guidance__step mono");
        builder.AddContent(12, "step ");
        builder.AddContent(13, Item.Step);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "cl-guidance__verdict");
        builder.AddContent(17, VerdictLabel);
        builder.CloseElement();
        builder.CloseElement();

        // Blank or whitespace-only text skips the element entirely, so no empty div is rendered.
        if (!string.IsNullOrWhiteSpace(Item.Message))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "cl-guidance__message");
            builder.AddContent(20, Item.Message);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(BodyText))
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "cl-guidance__body");
            builder.AddContent(23, BodyText);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

public class TextLink : ComponentBase
{
    /// <summary>When set, renders an anchor. When null or empty, renders a native button.</summary>
    [Parameter] public string? Href { get; set; }
    [Parameter] public bool External { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    /// <summary>Optional Lucide icon name rendered before the content.</summary>
    [Parameter] public string? Icon { get; set; }
    [Parameter] public TextLinkTone Tone { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Class { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// Tone drives only the is-muted class; other tones add nothing.
    /// </summary>
    private string CssClass =>
        $"bridavan-text-link {(Tone == TextLinkTone.Muted ? "is-muted" : "")} {Class}";

    private RenderFragment Body => builder =>
    {
        if (!string.IsNullOrEmpty(Icon))
        {
            builder.OpenComponent<LucideIcon>(0);
            builder.AddComponentParameter(1, "Name", Icon);
            builder.AddComponentParameter(2, "Size", 12);
            builder.AddComponentParameter(3, "Class", "bridavan-text-link__icon");
            builder.CloseComponent();
        }

        builder.AddContent(4, ChildContent);
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty Href renders a button, not an anchor with an empty href. Disabled and OnClick
        // apply only to the button branch.
        if (!string.IsNullOrEmpty(Href))
        {
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "class", CssClass);
            builder.AddAttribute(2, "href", Href);
            builder.AddAttribute(3, "target", External ? "_blank" : null);
            // noreferrer is paired with target _blank only for External links.
            builder.AddAttribute(4, "rel", External ? "noreferrer" : null);
            builder.AddMultipleAttributes(5, AdditionalAttributes);
            builder.AddContent(6, Body);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", CssClass);
        // A false value leaves the disabled attribute out entirely.
        builder.AddAttribute(10, "disabled", Disabled);
        builder.AddAttribute(11, "onclick", OnClick);
        // Added after onclick and type, so caller attributes with those names take precedence.
        builder.AddMultipleAttributes(12, AdditionalAttributes);
        builder.AddContent(13, Body);
        builder.CloseElement();
    }
}

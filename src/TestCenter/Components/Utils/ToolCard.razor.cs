using BridaVan.Operations.Run.Engine.Tools;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// Card for one catalogue tool: a link to its detail page, the devices it supports, a Configure
/// link when it has settings, and an on/off switch that reports changes through EnabledChanged.
/// </summary>
public class ToolCard : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<BbCard>(0);
        __builder.AddComponentParameter(1, "Class", "flex flex-col transition-colors hover:border-muted-foreground/40");
        // The whole upper area is one link to the detail page, so a click on the icon, name or
        // blurb opens it; the switch sits outside the link in the footer.
        __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(3, "a");
            __builder2.AddAttribute(4, "href", DetailUrl);
            __builder2.AddAttribute(5, "class", "p-3.5 flex items-start gap-3 flex-1");
            __builder2.OpenElement(6, "div");
            __builder2.AddAttribute(7, "class", "inline-flex h-9 w-9 shrink-0 items-center justify-center rounded-md bg-muted/40 border");
            __builder2.OpenComponent<LucideIcon>(8);
            __builder2.AddComponentParameter(9, "Name", Entry.Icon);
            __builder2.AddComponentParameter(10, "Size", 17);
            __builder2.AddComponentParameter(11, "Class", "text-muted-foreground");
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(12, "\n        ");
            __builder2.OpenElement(13, "div");
            __builder2.AddAttribute(14, "class", "min-w-0");
            __builder2.OpenElement(15, "div");
            __builder2.AddAttribute(16, "class", "text-sm font-semibold leading-snug");
            __builder2.AddContent(17, Entry.Name);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(18, "\n            ");
            __builder2.OpenElement(19, "p");
            __builder2.AddAttribute(20, "class", "text-xs text-muted-foreground mt-0.5 leading-snug");
            __builder2.AddContent(21, Entry.Blurb);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(22, "\n            ");
            __builder2.OpenComponent<ToolDeviceBadges>(23);
            __builder2.AddComponentParameter(24, "Devices", Entry.Devices);
            __builder2.AddComponentParameter(25, "Kind", Entry.Kind);
            __builder2.AddComponentParameter(26, "Class", "mt-2");
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(27, "\n    ");
            __builder2.OpenElement(28, "div");
            __builder2.AddAttribute(29, "class", "p-3.5 pt-2 mt-auto flex items-center justify-between");
            // Configure appears only for tools with config fields; a tool with none still opens
            // from the upper link.
            if (Entry.ConfigFields.Count > 0)
            {
                __builder2.OpenElement(30, "a");
                __builder2.AddAttribute(31, "href", DetailUrl);
                __builder2.AddAttribute(32, "class", "text-xs text-muted-foreground hover:text-foreground transition-colors inline-flex items-center gap-1");
                __builder2.OpenComponent<LucideIcon>(33);
                __builder2.AddComponentParameter(34, "Name", "settings-2");
                __builder2.AddComponentParameter(35, "Size", 12);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(36, "\n                Configure\n            ");
                __builder2.CloseElement();
            }
            else
            {
                // An empty span holds the first slot so justify-between keeps the switch at the
                // right edge when there is no Configure link.
                __builder2.AddMarkupContent(37, "<span></span>");
            }
            __builder2.OpenComponent<BbSwitch>(38);
            __builder2.AddComponentParameter(39, "Size", (BlazorBlueprint.Components.SwitchSize)(0));
            // The label names the action the switch will take, so it reads "Disable X" while the
            // tool is on and "Enable X" while it is off.
            __builder2.AddComponentParameter(40, "AriaLabel", Enabled ? "Disable " + Entry.Name : "Enable " + Entry.Name);
            __builder2.AddComponentParameter(41, "Checked", Enabled);
            // The card holds no enabled state of its own; the parent must update Enabled after the
            // callback, or the switch shows the old value on the next render.
            __builder2.AddComponentParameter(42, "CheckedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, EnabledChanged));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
    }

    [Parameter, EditorRequired]
    public ToolCatalogEntry Entry { get; set; } = null!;

    [Parameter]
    public bool Enabled { get; set; }

    [Parameter]
    public EventCallback<bool> EnabledChanged { get; set; }

    /// <summary>
    /// Entry.Id goes into the path as it stands, with no encoding, so ids are expected to be
    /// path-safe.
    /// </summary>
    private string DetailUrl => "/utils/tools/" + Entry.Id;
}

namespace BridaVan.TestCenter.Components.Utils;

using System.Linq;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Tools;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// One tool in the running-setup list: title, requirement chip, a Default badge for
/// default-kind tools, and, for environment-dependent tools, an [Off] explanation when
/// a warning is given.
/// </summary>
public class ToolRow : ComponentBase {
    /// <summary>
    /// Every member reads Entry without a null check, so the row cannot render without it.
    /// </summary>
    [Parameter][EditorRequired] public ToolCatalogEntry Entry { get; set; } = default!;

    /// <summary>The tool is on; shown in the right-end switch.</summary>
    [Parameter] public bool Enabled { get; set; }

    /// <summary>Raised when the right-end switch is flipped.</summary>
    [Parameter] public EventCallback<bool> EnabledChanged { get; set; }

    /// <summary>Raised when the Setup button is pressed.</summary>
    [Parameter] public EventCallback OnSetup { get; set; }

    /// <summary>Why an environment-dependent tool is off; empty = not an environment-dependent row.</summary>
    [Parameter] public string Warning { get; set; } = "";

    /// <summary>The row is the open detail.</summary>
    [Parameter] public bool Selected { get; set; }

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor can diff renders. Each number stays
    /// tied to its call rather than being computed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<ItemRow>(0);
        builder.AddComponentParameter(1, "Title", Entry.Name);
        builder.AddComponentParameter(2, "Subtitle", Entry.Blurb);
        builder.AddComponentParameter(3, "Icon", Entry.Icon);
        builder.AddComponentParameter(4, "OnSelect", EventCallback.Factory.Create(this, OpenDetail));
        // Null hides the status area entirely. It is passed only when at least one of the Default
        // badge or the device chip would render, so StatusWords never draws an empty span.
        builder.AddComponentParameter(5, "Status", IsDefault || !IsUniversal ? StatusWords : null);
        builder.AddComponentParameter(6, "Actions", SetupAndSwitch);
        // An empty Warning means no notice at all. Any non-empty text, even whitespace, shows the
        // alert.
        builder.AddComponentParameter(7, "ChildContent", Warning.Length > 0 ? OffWarning : null);
        builder.AddComponentParameter(8, "Selected", Selected);
        builder.CloseComponent();
    }

    // The tool's detail page.
    private string DetailUrl => "/utils/tools/" + Entry.Id;

    // The row navigates to the tool's detail page; Selected styles the one whose page is open.
    private void OpenDetail() => Navigation.NavigateTo(DetailUrl);

    // The Default badge marks tools of the default kind.
    private bool IsDefault => Entry.Kind == ToolKind.Default;

    // A tool is "universal" when it has no devices declared or includes Unknown among its
    // devices. Such tools aren't platform-bound, so their row shows no device chip.
    private bool IsUniversal =>
        Entry.Devices.Count == 0 || Entry.Devices.Contains(ToolDevice.Universal);

    // The right-aligned status words — Default (only when on by default) and the
    // device chip (only when not universal).
    private RenderFragment StatusWords => builder => {
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "flex items-center gap-3");
        if (IsDefault) {
            // The markup is a fixed literal and is inserted as raw HTML, so only constant text
            // belongs here.
            builder.AddMarkupContent(11, "<span class=\"text-xs text-muted-foreground\" title=\"On by default — active out of the box\">Default</span>");
        }
        if (!IsUniversal) {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "text-xs text-muted-foreground");
            // Reached only when Devices is non-empty and lacks Unknown, so the chip always has at
            // least one concrete device to name.
            builder.AddContent(14, ToolCopy.RequirementChip(Entry.Devices));
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    // The row's actions are two things side by side: a Setup button (only for tools with config fields)
    // and the right-aligned on/off switch.
    private RenderFragment SetupAndSwitch => builder => {
        // Tools without config fields show only the switch.
        if (Entry.ConfigFields.Count > 0) {
            builder.OpenComponent<BbButton>(15);
            builder.AddComponentParameter(16, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(17, "Size", ButtonSize.Small);
            builder.AddComponentParameter(18, "Class", "bridavan-tool-setup");
            builder.AddComponentParameter(19, "title", "Open setup");
            // The lambda drops the MouseEventArgs, because OnSetup takes no argument.
            builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSetup.InvokeAsync()));
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(content => {
                content.OpenComponent<LucideIcon>(22);
                content.AddComponentParameter(23, "Name", "settings-2");
                content.AddComponentParameter(24, "Size", 13);
                content.CloseComponent();
                content.AddMarkupContent(25, " Setup ");
            }));
            builder.CloseComponent();
        }
        builder.OpenComponent<BbSwitch>(26);
        builder.AddComponentParameter(27, "Size", SwitchSize.Small);
        // The label names the action a flip would perform, not the current state. For example,
        // when Enabled is true it reads "Turn off " plus the name.
        builder.AddComponentParameter(28, "AriaLabel", Enabled ? "Turn off " + Entry.Name : "Turn on " + Entry.Name);
        builder.AddComponentParameter(29, "Checked", Enabled);
        // The switch does not keep its own state. The flip goes straight to the parent, and the
        // shown position changes only after the parent passes a new Enabled back in on the next
        // render.
        builder.AddComponentParameter(30, "CheckedChanged", EventCallback.Factory.Create<bool>(this, EnabledChanged));
        builder.CloseComponent();
    };

    // Why an environment-dependent tool is off (descriptive, not an error — "this is how it is").
    private RenderFragment OffWarning => builder => {
        builder.OpenComponent<BbAlert>(32);
        builder.AddComponentParameter(33, "Variant", AlertVariant.Info);
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(alert => {
            alert.OpenComponent<BbAlertDescription>(35);
            alert.AddAttribute(36, "ChildContent", (RenderFragment)(description => {
                // AddContent inserts Warning as encoded text, so any markup in it is shown as
                // literal characters rather than rendered.
                description.AddContent(37, Warning);
            }));
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    };

}

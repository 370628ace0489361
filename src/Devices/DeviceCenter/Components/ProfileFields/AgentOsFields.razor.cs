using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileFields;

/// <summary>
/// Follows the two-way binding pattern, where every value parameter has a matching Changed
/// callback. This component never changes its own parameters; it only reports edits and waits for
/// the parent to pass new values back down.
/// </summary>
public class AgentOsFields : ComponentBase
{
    [Parameter]
    public EventCallback<string> HostChanged { get; set; }

    [Parameter]
    public int Port { get; set; }

    [Parameter]
    public EventCallback<int> PortChanged { get; set; }

    [Parameter]
    public int DisplayId { get; set; }

    [Parameter]
    public EventCallback<int> DisplayIdChanged { get; set; }

    [Parameter]
    public bool UseSystemProxy { get; set; }

    [Parameter]
    public EventCallback<bool> UseSystemProxyChanged { get; set; }

    /// <summary>
    /// Current AgentOS host.
    /// </summary>
    [Parameter]
    public string Host { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbField>(0);
        // Sequence numbers are unique across the whole render tree, including the nested
        // fragments, and fixed per call site, so the diff can match frames between renders.
        // Renumbering or reusing one can make Blazor reuse the wrong component.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(2);
            field.AddComponentParameter(3, "For", "agentos-host");
            field.AddAttribute(4, "ChildContent", (RenderFragment)(label => label.AddContent(5, "Host")));
            field.CloseComponent();
            field.AddMarkupContent(6, "\n    ");
            field.OpenComponent<CodeInput>(7);
            field.AddComponentParameter(8, "Id", "agentos-host");
            field.AddComponentParameter(9, "Placeholder", "10.0.0.42");
            field.AddComponentParameter(10, "UpdateTiming", UpdateTiming.Immediate);
            field.AddComponentParameter(11, "Value", Host);
            field.AddComponentParameter(12, "ValueChanged",
                EventCallback.Factory.Create<string>(this, v => HostChanged.InvokeAsync(v ?? "")));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n\n");

        builder.OpenComponent<BbField>(14);
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(16);
            field.AddComponentParameter(17, "For", "agentos-port");
            field.AddAttribute(18, "ChildContent", (RenderFragment)(label => label.AddContent(19, "Port")));
            field.CloseComponent();
            field.AddMarkupContent(20, "\n    ");
            field.OpenComponent<CodeInput>(21);
            field.AddComponentParameter(22, "Id", "agentos-port");
            field.AddComponentParameter(23, "Type", InputType.Number);
            // min and max are passed as plain strings. Nothing in this method clamps Port to 1
            // through 65535, so the parent still receives whatever ChangedAsync forwards.
            field.AddComponentParameter(24, "min", "1");
            field.AddComponentParameter(25, "max", "65535");
            // The port travels through the text input as a string. NumberField.Format turns it
            // into text here, and NumberField.ChangedAsync parses the edit before invoking
            // PortChanged.
            field.AddComponentParameter(26, "Value", NumberField.Format(Port));
            field.AddComponentParameter(27, "ValueChanged",
                EventCallback.Factory.Create<string>(this, v => NumberField.ChangedAsync(v, PortChanged)));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(28, "\n\n");

        builder.OpenComponent<BbField>(29);
        builder.AddComponentParameter(30, "Class", "col-span-2");
        builder.AddAttribute(31, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(32);
            field.AddComponentParameter(33, "For", "agentos-display");
            field.AddAttribute(34, "ChildContent", (RenderFragment)(label => label.AddContent(35, "Display")));
            field.CloseComponent();
            field.AddMarkupContent(36, "\n    ");
            field.OpenComponent<CodeInput>(37);
            field.AddComponentParameter(38, "Id", "agentos-display");
            field.AddComponentParameter(39, "Type", InputType.Number);
            // Only a lower bound is set for the display, because no upper limit is applied here.
            field.AddComponentParameter(40, "min", "1");
            field.AddComponentParameter(41, "Value", NumberField.Format(DisplayId));
            field.AddComponentParameter(42, "ValueChanged",
                EventCallback.Factory.Create<string>(this, v => NumberField.ChangedAsync(v, DisplayIdChanged)));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(43, "\n\n");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "flex items-start gap-2.5 col-span-2");
        builder.OpenComponent<BbCheckbox>(46);
        builder.AddComponentParameter(47, "Id", "agentos-system-proxy");
        builder.AddComponentParameter(48, "Class", "mt-0.5");
        builder.AddComponentParameter(49, "Checked", UseSystemProxy);
        // The parent's callback is wrapped with this component as the receiver, so a toggle
        // re-renders this section as well as invoking the parent's callback.
        builder.AddComponentParameter(50, "CheckedChanged",
            EventCallback.Factory.Create<bool>(this, UseSystemProxyChanged));
        builder.CloseComponent();
        builder.AddMarkupContent(51, "\n    ");
        builder.OpenComponent<BbLabel>(52);
        // For matches the checkbox Id, so clicking anywhere in the label text toggles the
        // checkbox.
        builder.AddComponentParameter(53, "For", "agentos-system-proxy");
        builder.AddComponentParameter(54, "Class", "flex flex-col min-w-0 font-normal cursor-pointer");
        builder.AddAttribute(55, "ChildContent", (RenderFragment)(label =>
        {
            label.AddMarkupContent(56, "<span class=\"text-sm leading-tight\">Route through the system proxy</span>\n        ");
            label.AddMarkupContent(57, "<span class=\"text-xs text-muted-foreground leading-snug\">\n            Most proxies can't forward gRPC — leave this off unless yours\n            tunnels to AgentOS over HTTP CONNECT.\n        </span>");
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }
}

using System;
using System.Globalization;
using System.Linq.Expressions;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DeviceCenter.Components.ProfileFields;

/// <summary>
/// Renders the agent connection fields by hand; each value is read from a parameter and written
/// back only through its Changed callback.
/// </summary>
public class AgentOsFields : ComponentBase
{
    private const string FieldLabelClass = "flex flex-col gap-1";
    private const string CaptionClass = "text-xs font-medium text-muted-foreground uppercase tracking-wider";
    private const string NumberInputClass =
        "block w-full h-9 px-3 py-1 text-sm font-mono border border-input rounded-md bg-background outline-none focus:border-ring focus:ring-2 focus:ring-ring/20";

    [Parameter] public string Host { get; set; } = "";
    [Parameter] public EventCallback<string> HostChanged { get; set; }
    [Parameter] public int Port { get; set; }
    [Parameter] public EventCallback<int> PortChanged { get; set; }
    [Parameter] public int DisplayId { get; set; }
    [Parameter] public EventCallback<int> DisplayIdChanged { get; set; }
    [Parameter] public bool UseSystemProxy { get; set; }
    [Parameter] public EventCallback<bool> UseSystemProxyChanged { get; set; }

    // Proxies make the two-way binding noise-free.
    private string HostProxy { get => Host; set => HostChanged.InvokeAsync(value); }
    /// <summary>
    /// Setters store nothing locally; InvokeAsync is not awaited, so the field shows the new value
    /// only after the parent re-renders with it.
    /// </summary>
    private int PortProxy { get => Port; set => PortChanged.InvokeAsync(value); }
    private int DisplayIdProxy { get => DisplayId; set => DisplayIdChanged.InvokeAsync(value); }
    private bool UseSystemProxyProxy { get => UseSystemProxy; set => UseSystemProxyChanged.InvokeAsync(value); }

    /// <summary>
    /// Sequence numbers are fixed literals, one block per field, so render diffing matches each
    /// element; never compute them at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Host
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", FieldLabelClass);
        builder.AddMarkupContent(2, $"<span class=\"{CaptionClass}\">Host</span>");
        builder.OpenComponent<BbInput>(3);
        builder.AddComponentParameter(4, "Placeholder", "10.0.0.42");
        builder.AddComponentParameter(5, "Class", "text-sm font-mono");
        builder.AddComponentParameter(6, "Value", HostProxy);
        builder.AddComponentParameter(7, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => HostProxy = value));
        // Lets BbInput identify the bound field, as Blazor's two-way binding expects alongside
        // Value and ValueChanged.
        builder.AddComponentParameter(8, "ValueExpression", (Expression<Func<string>>)(() => HostProxy));
        builder.CloseComponent();
        builder.CloseElement();

        // Port
        builder.OpenElement(10, "label");
        builder.AddAttribute(11, "class", FieldLabelClass);
        builder.AddMarkupContent(12, $"<span class=\"{CaptionClass}\">Port</span>");
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "type", "number");
        builder.AddAttribute(15, "min", "1");
        // min and max only constrain the browser control; any integer the binder parses still
        // reaches PortChanged.
        builder.AddAttribute(16, "max", "65535");
        builder.AddAttribute(17, "class", NumberInputClass);
        // Invariant culture matches how number inputs report values, for example "8080" with no
        // group separator, so parsing does not vary with server culture.
        builder.AddAttribute(18, "value", BindConverter.FormatValue(PortProxy, CultureInfo.InvariantCulture));
        builder.AddAttribute(19, "onchange",
            EventCallback.Factory.CreateBinder(this, value => PortProxy = value, PortProxy, CultureInfo.InvariantCulture));
        // Tells the renderer the onchange handler updates "value", keeping the typed DOM value in
        // step with diffing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Display
        builder.OpenElement(20, "label");
        builder.AddAttribute(21, "class", FieldLabelClass + " col-span-2");
        builder.AddMarkupContent(22, $"<span class=\"{CaptionClass}\">Display</span>");
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "type", "number");
        builder.AddAttribute(25, "min", "1");
        builder.AddAttribute(26, "class", NumberInputClass);
        builder.AddAttribute(27, "value", BindConverter.FormatValue(DisplayIdProxy, CultureInfo.InvariantCulture));
        builder.AddAttribute(28, "onchange",
            EventCallback.Factory.CreateBinder(this, value => DisplayIdProxy = value, DisplayIdProxy, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // System proxy
        builder.OpenElement(30, "label");
        builder.AddAttribute(31, "class", "flex items-start gap-2.5 col-span-2 cursor-pointer select-none");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "type", "checkbox");
        builder.AddAttribute(34, "class", "mt-0.5 h-4 w-4 shrink-0 rounded border-input accent-primary");
        builder.AddAttribute(35, "checked", BindConverter.FormatValue(UseSystemProxyProxy));
        builder.AddAttribute(36, "onchange",
            EventCallback.Factory.CreateBinder(this, value => UseSystemProxyProxy = value, UseSystemProxyProxy));
        // Same as for the number inputs, but the checkbox state lives in "checked".
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(37,
            "<span class=\"flex flex-col min-w-0\">" +
            "<span class=\"text-sm leading-tight\">Route through the system proxy</span>\n        " +
            "<span class=\"text-xs text-muted-foreground leading-snug\">\n" +
            "            Most proxies can't forward gRPC — leave this off unless yours\n" +
            "            tunnels to AgentOS over HTTP CONNECT.\n" +
            "        </span></span>");
        builder.CloseElement();
    }
}

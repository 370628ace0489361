using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileFields;

public class IosFields : ComponentBase
{
    [Parameter]
    public string Host { get; set; } = "";

    [Parameter]
    public EventCallback<string> HostChanged { get; set; }

    /// <summary>
    /// The default port applies only when the parent doesn't bind Port.
    /// </summary>
    [Parameter]
    public int Port { get; set; } = Declarations.Specs.IosClientSpec.DefaultCompanionPort;

    [Parameter]
    public EventCallback<int> PortChanged { get; set; }

    [Parameter]
    public string Udid { get; set; } = "";

    [Parameter]
    public EventCallback<string> UdidChanged { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<BbField>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<BbFieldLabel>(2);
            // The For value must match the input's Id ("ios-host") so the label is associated with
            // that input.
            __builder2.AddComponentParameter(3, "For", "ios-host");
            __builder2.AddAttribute(4, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddContent(5, "Host (Mac)");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(6, "\n    ");
            __builder2.OpenComponent<global::BridaVan.DesignSystem.Components.CodeInput>(7);
            __builder2.AddComponentParameter(8, "Id", "ios-host");
            __builder2.AddComponentParameter(9, "Placeholder", "e.g. mac-mini.local");
            // With Immediate timing, HostChanged is raised on each edit rather than only when the
            // field is committed.
            __builder2.AddComponentParameter(10, "UpdateTiming", UpdateTiming.Immediate);
            __builder2.AddComponentParameter(11, "Value", Host);
            // A null from the input is normalised to "", so the parent never receives null for
            // Host.
            __builder2.AddComponentParameter(12, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string v) => HostChanged.InvokeAsync(v ?? "")));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(13, "\n\n");
        __builder.OpenComponent<BbField>(14);
        __builder.AddAttribute(15, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<BbFieldLabel>(16);
            __builder2.AddComponentParameter(17, "For", "ios-port");
            __builder2.AddAttribute(18, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddContent(19, "Port");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(20, "\n    ");
            __builder2.OpenComponent<global::BridaVan.DesignSystem.Components.CodeInput>(21);
            __builder2.AddComponentParameter(22, "Id", "ios-port");
            __builder2.AddComponentParameter(23, "Type", InputType.Number);
            // The min and max limits are the valid TCP port range (1–65535). They are passed to
            // CodeInput as plain attributes alongside its parameters.
            __builder2.AddComponentParameter(24, "min", "1");
            __builder2.AddComponentParameter(25, "max", "65535");
            // The int Port is shown through a string input. Formatting and parsing the value back
            // are left to NumberField.
            __builder2.AddComponentParameter(26, "Value", NumberField.Format(Port));
            // Parsing and deciding whether to raise PortChanged happen inside
            // NumberField.ChangedAsync.
            __builder2.AddComponentParameter(27, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string v) => NumberField.ChangedAsync(v, PortChanged)));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(28, "\n\n");
        __builder.OpenComponent<BbField>(29);
        // This field spans two columns of the parent's layout because UDIDs are long.
        __builder.AddComponentParameter(30, "Class", "col-span-2");
        __builder.AddAttribute(31, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<BbFieldLabel>(32);
            __builder2.AddComponentParameter(33, "For", "ios-udid");
            __builder2.AddAttribute(34, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddContent(35, "Simulator UDID (optional)");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(36, "\n    ");
            __builder2.OpenComponent<global::BridaVan.DesignSystem.Components.CodeInput>(37);
            __builder2.AddComponentParameter(38, "Id", "ios-udid");
            __builder2.AddComponentParameter(39, "Placeholder", "from `xcrun simctl list devices`");
            __builder2.AddComponentParameter(40, "UpdateTiming", UpdateTiming.Immediate);
            __builder2.AddComponentParameter(41, "Value", Udid);
            // As with Host, the UDID is normalised to "" and never passed on as null. An empty
            // value stands for "not set", because the field is optional.
            __builder2.AddComponentParameter(42, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string v) => UdidChanged.InvokeAsync(v ?? "")));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(43, "\n\n");
        // This setup text is static markup. The &lt;/&gt; entities make the literal "<udid>" and
        // "<port>" display as text instead of being parsed as tags.
        __builder.AddMarkupContent(44, "<p class=\"col-span-2 text-xs text-muted-foreground\">\n    Drives an iOS <span class=\"font-medium\">simulator</span> on a Mac —\n    physical devices aren't supported. On the Mac, install full Xcode\n    (CLI tools alone are not enough), select it\n    (<span class=\"font-mono\">sudo xcode-select -s /Applications/Xcode.app/Contents/Developer && sudo xcodebuild -license accept</span>),\n    install the companion\n    (<span class=\"font-mono\">brew tap facebook/fb && brew trust facebook/fb && brew install idb-companion</span>),\n    boot the simulator, then start\n    <span class=\"font-mono\">idb_companion --udid &lt;udid&gt; --grpc-port &lt;port&gt;</span>.\n</p>");
    }
}

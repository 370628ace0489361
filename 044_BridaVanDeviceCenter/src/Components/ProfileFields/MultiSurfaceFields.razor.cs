using BridaVan.DeviceManagement;
using BridaVan.Drivers.Android;
using BridaVan.Drivers.AgentOS.Profiles;
using BridaVan.Drivers.Web;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DeviceCenter.Components.ProfileFields;

/// <summary>
/// The "Surfaces" form for a multi_profile profile: checkboxes for which
/// surfaces (desktop / android / web) take part in an act, and a single-surface
/// picker for each from the surfaces already configured.
/// </summary>
public class MultiSurfaceFields : ComponentBase
{
    /// <summary>
    /// Desktop starts checked, while Android and Web start unchecked.
    /// </summary>
    [Parameter]
    public bool Desktop { get; set; } = true;

    [Parameter]
    public EventCallback<bool> DesktopChanged { get; set; }

    [Parameter]
    public bool Android { get; set; }

    [Parameter]
    public EventCallback<bool> AndroidChanged { get; set; }

    [Parameter]
    public bool Web { get; set; }

    [Parameter]
    public EventCallback<bool> WebChanged { get; set; }

    /// <summary>
    /// Profile id of the chosen desktop. It stays empty until a desktop is picked from the select.
    /// </summary>
    [Parameter]
    public string DesktopRef { get; set; } = "";

    [Parameter]
    public EventCallback<string> DesktopRefChanged { get; set; }

    [Parameter]
    public string AndroidRef { get; set; } = "";

    [Parameter]
    public EventCallback<string> AndroidRefChanged { get; set; }

    [Parameter]
    public string WebRef { get; set; } = "";

    [Parameter]
    public EventCallback<string> WebRefChanged { get; set; }

    [Inject]
    private DeviceProfileService DeviceProfiles { get; set; } = null!;

    /// <summary>
    /// The proxies hold no state. The getter returns the parameter and the setter only raises the
    /// Changed callback, so the shown value changes once the parent passes a new value back. The
    /// returned task is discarded, so the setter does not wait for the parent's handler.
    /// </summary>
    private bool DesktopProxy
    {
        get => Desktop;
        set => _ = DesktopChanged.InvokeAsync(value);
    }

    private bool AndroidProxy
    {
        get => Android;
        set => _ = AndroidChanged.InvokeAsync(value);
    }

    private bool WebProxy
    {
        get => Web;
        set => _ = WebChanged.InvokeAsync(value);
    }

    private string DesktopRefProxy
    {
        get => DesktopRef;
        set => _ = DesktopRefChanged.InvokeAsync(value);
    }

    private string AndroidRefProxy
    {
        get => AndroidRef;
        set => _ = AndroidRefChanged.InvokeAsync(value);
    }

    private string WebRefProxy
    {
        get => WebRef;
        set => _ = WebRefChanged.InvokeAsync(value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Re-read on every render, and each select lists only profiles of its own type.
        var desktops = DeviceProfiles.Profiles.OfType<AgentOSStandaloneProfile>().ToList();
        var phones = DeviceProfiles.Profiles.OfType<AndroidDeviceProfile>().ToList();
        var browsers = DeviceProfiles.Profiles.OfType<WebBrowserProfile>().ToList();
        const string selectClass = "flex-1 h-7 px-2 text-sm border border-input rounded-md bg-background outline-none disabled:opacity-40";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-span-2 flex flex-col gap-2.5 rounded-md border border-border p-3");

        // Desktop
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "flex items-center gap-2");
        // Unlike Android and Web, this checkbox stays enabled and its select still renders when no
        // desktop profiles exist.
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "checkbox");
        builder.AddAttribute(6, "class", "h-4 w-4 rounded border-input");
        builder.AddAttribute(7, "checked", BindConverter.FormatValue(DesktopProxy));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, value => DesktopProxy = value, DesktopProxy));
        // Marks checked as changed by the browser through onchange, so the renderer compares the
        // next render against it.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenComponent<LucideIcon>(10);
        builder.AddComponentParameter(11, "Name", "monitor");
        builder.AddComponentParameter(12, "Size", 13);
        builder.AddComponentParameter(13, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.AddMarkupContent(15, "<span class=\"text-sm font-medium w-16\">Desktop</span>");
        builder.OpenElement(16, "select");
        // Disabling the select leaves DesktopRef unchanged, so unchecking does not clear the
        // chosen profile.
        builder.AddAttribute(17, "disabled", !Desktop);
        builder.AddAttribute(18, "class", selectClass);
        builder.AddAttribute(19, "value", BindConverter.FormatValue(DesktopRefProxy));
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, value => DesktopRefProxy = value, DesktopRefProxy));
        builder.SetUpdatesAttributeName("value");
        // Sequence numbers repeat for each option, so options are matched by position.
        foreach (var desktop in desktops)
        {
            builder.OpenElement(21, "option");
            builder.AddAttribute(22, "value", desktop.Id);
            builder.AddContent(23, desktop.Name);
            builder.AddContent(24, " (display ");
            // A null display id is shown as 1, the same fallback MultiComputerFields uses.
            builder.AddContent(25, desktop.Display.Id ?? 1);
            builder.AddContent(26, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Android
        builder.OpenElement(28, "label");
        builder.AddAttribute(29, "class", "flex items-center gap-2");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "type", "checkbox");
        // Disabled when there are no phones, but the checked state still comes from Android, so a
        // true value is still shown as checked.
        builder.AddAttribute(32, "disabled", phones.Count == 0);
        builder.AddAttribute(33, "class", "h-4 w-4 rounded border-input");
        builder.AddAttribute(34, "checked", BindConverter.FormatValue(AndroidProxy));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => AndroidProxy = value, AndroidProxy));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenComponent<LucideIcon>(37);
        builder.AddComponentParameter(38, "Name", "smartphone");
        builder.AddComponentParameter(39, "Size", 13);
        builder.AddComponentParameter(40, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.AddMarkupContent(42, "<span class=\"text-sm font-medium w-16\">Android</span>");
        // With no phones the hint replaces the select, so AndroidRef cannot be changed here.
        if (phones.Count == 0)
        {
            builder.AddMarkupContent(43, "<span class=\"text-xs text-muted-foreground flex-1\">none yet — Devices › Android devices › \"Add as profile\"</span>");
        }
        else
        {
            builder.OpenElement(44, "select");
            builder.AddAttribute(45, "disabled", !Android);
            builder.AddAttribute(46, "class", selectClass);
            builder.AddAttribute(47, "value", BindConverter.FormatValue(AndroidRefProxy));
            builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, value => AndroidRefProxy = value, AndroidRefProxy));
            builder.SetUpdatesAttributeName("value");
            foreach (var phone in phones)
            {
                builder.OpenElement(49, "option");
                builder.AddAttribute(50, "value", phone.Id);
                builder.AddContent(51, phone.Name);
                builder.AddContent(52, " (");
                builder.AddContent(53, phone.Serial);
                builder.AddContent(54, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Web
        builder.OpenElement(56, "label");
        builder.AddAttribute(57, "class", "flex items-center gap-2");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "type", "checkbox");
        builder.AddAttribute(60, "disabled", browsers.Count == 0);
        builder.AddAttribute(61, "class", "h-4 w-4 rounded border-input");
        builder.AddAttribute(62, "checked", BindConverter.FormatValue(WebProxy));
        builder.AddAttribute(63, "onchange", EventCallback.Factory.CreateBinder(this, value => WebProxy = value, WebProxy));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenComponent<LucideIcon>(65);
        builder.AddComponentParameter(66, "Name", "globe");
        builder.AddComponentParameter(67, "Size", 13);
        builder.AddComponentParameter(68, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.AddMarkupContent(70, "<span class=\"text-sm font-medium w-16\">Web</span>");
        // As with Android, without browser profiles the hint replaces the select and WebRef cannot
        // be changed here.
        if (browsers.Count == 0)
        {
            builder.AddMarkupContent(71, "<span class=\"text-xs text-muted-foreground flex-1\">none yet — add a Web browser profile first</span>");
        }
        else
        {
            builder.OpenElement(72, "select");
            builder.AddAttribute(73, "disabled", !Web);
            builder.AddAttribute(74, "class", selectClass);
            builder.AddAttribute(75, "value", BindConverter.FormatValue(WebRefProxy));
            builder.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, value => WebRefProxy = value, WebRefProxy));
            builder.SetUpdatesAttributeName("value");
            foreach (var browser in browsers)
            {
                builder.OpenElement(77, "option");
                builder.AddAttribute(78, "value", browser.Id);
                builder.AddContent(79, browser.Name);
                builder.AddContent(80, " (");
                builder.AddContent(81, browser.Browser);
                builder.AddContent(82, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        // The minimum of two surfaces is only stated in this hint. This component does not count
        // the checked surfaces.
        builder.AddMarkupContent(84, "<p class=\"col-span-2 text-xs text-muted-foreground\">\n    One agent drives every checked surface in the same act — e.g. read a\n    value on the desktop, enter it on the phone, verify in the browser.\n    Built from your existing profiles; pick at least two. Only tests\n    marked with a <span class=\"font-mono\">platforms:</span> line run here.\n</p>");
    }
}

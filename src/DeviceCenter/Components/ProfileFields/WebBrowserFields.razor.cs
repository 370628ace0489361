using Microsoft.AspNetCore.Components;

namespace BridaVan.DeviceCenter.Components.ProfileFields;

public partial class WebBrowserFields : ComponentBase
{
    /// <summary>
    /// Must match an option value in the select.
    /// </summary>
    [Parameter] public string Browser { get; set; } = "chromium";
    [Parameter] public EventCallback<string> BrowserChanged { get; set; }

    [Parameter] public bool Headless { get; set; }
    [Parameter] public EventCallback<bool> HeadlessChanged { get; set; }

    [Parameter] public string StartUrl { get; set; } = "";
    [Parameter] public EventCallback<string> StartUrlChanged { get; set; }

    /// <summary>
    /// Setters only report the edit; the getter keeps returning the parameter until the parent
    /// passes the new value back down.
    /// </summary>
    private string BrowserProxy
    {
        get => Browser;
        set => _ = BrowserChanged.InvokeAsync(value);
    }

    private bool HeadlessProxy
    {
        get => Headless;
        set => _ = HeadlessChanged.InvokeAsync(value);
    }

    private string StartUrlProxy
    {
        get => StartUrl;
        set => _ = StartUrlChanged.InvokeAsync(value);
    }
}

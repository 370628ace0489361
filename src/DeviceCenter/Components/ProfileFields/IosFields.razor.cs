namespace BridaVan.DeviceCenter.Components.ProfileFields;

using Microsoft.AspNetCore.Components;

public partial class IosFields : ComponentBase
{
    [Parameter] public string Host { get; set; } = "";
    [Parameter] public int Port { get; set; } = BridaVan.Devices.Declarations.Specs.IosClientSpec.DefaultCompanionPort;
    [Parameter] public EventCallback<string> HostChanged { get; set; }
    [Parameter] public EventCallback<int> PortChanged { get; set; }
    [Parameter] public string Udid { get; set; } = "";
    [Parameter] public EventCallback<string> UdidChanged { get; set; }

    /// <summary>
    /// Nothing is stored here; the field redisplays the parent's Host, so a parent that ignores
    /// HostChanged reverts the edit on the next render.
    /// </summary>
    private string HostProxy
    {
        get => Host;
        set => HostChanged.InvokeAsync(value);
    }

    private int PortProxy
    {
        get => Port;
        set => PortChanged.InvokeAsync(value);
    }

    private string UdidProxy
    {
        get => Udid;
        set => UdidChanged.InvokeAsync(value);
    }

}

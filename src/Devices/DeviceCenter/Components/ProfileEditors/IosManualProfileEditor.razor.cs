using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.DeviceCenter.Components.ProfileFields;
using BridaVan.Devices.Profiles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Edits host, port, device id and an optional connect-timeout override for a manually connected
/// iOS device.
/// </summary>
public class IosManualProfileEditor : ProfileEditorBase
{
    /// <summary>
    /// Built from a throwaway spec so the field can show the spec's own connect limit as the
    /// default. It uses the same port as _port's initial value.
    /// </summary>
    private static readonly TimeSpan ConnectDefault = new IosClientSpec(
        "",
        false,
        "localhost",
        IosClientSpec.DefaultCompanionPort).ConnectLimit();

    private string _host = "";
    private int _port = IosClientSpec.DefaultCompanionPort;
    private string _udid = "";
    /// <summary>
    /// Null means no override, so the default above applies.
    /// </summary>
    private int? _connectTimeoutMs;

    /// <summary>
    /// The two blocks go to separate section outlets, for connection and timeouts, so their place
    /// on the page is decided by the host.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SectionContent>(0);
        builder.AddComponentParameter(1, "SectionName", "bridavan-device-editor-connection");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<IosFields>(3);
            section.AddComponentParameter(4, "Host", _host);
            // Each callback only stores the value. Validation is left to the draft in Build.
            section.AddComponentParameter(5, "HostChanged", EventCallback.Factory.Create<string>(this, value => _host = value));
            section.AddComponentParameter(6, "Port", _port);
            section.AddComponentParameter(7, "PortChanged", EventCallback.Factory.Create<int>(this, value => _port = value));
            section.AddComponentParameter(8, "Udid", _udid);
            section.AddComponentParameter(9, "UdidChanged", EventCallback.Factory.Create<string>(this, value => _udid = value));
            section.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\n\n");

        builder.OpenComponent<SectionContent>(11);
        builder.AddComponentParameter(12, "SectionName", "bridavan-device-editor-timeouts");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<TimeoutFields>(14);
            section.AddComponentParameter(15, "ConnectDefault", ConnectDefault);
            section.AddComponentParameter(16, "ConnectTimeoutMs", _connectTimeoutMs);
            section.AddComponentParameter(17, "ConnectTimeoutMsChanged", EventCallback.Factory.Create<int?>(this, value => _connectTimeoutMs = value));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The timeout is taken even when the initial device is not iOS.
    /// </summary>
    protected override void OnInitialized()
    {
        _connectTimeoutMs = InitialConnectTimeoutMs;

        // Connection fields are filled only from an IosClientSpec. Otherwise they keep an empty
        // host and id and port 10882.
        if (InitialDevice?.Client is IosClientSpec ios)
        {
            _host = ios.Host;
            _port = ios.Port;
            _udid = ios.Udid;
        }
    }

    public override ProfileBuildResult Build(string id, string name, string description, string devicePrompt)
    {
        // The timeout goes with the identity, not with the connection values.
        return DeviceDrafts.IosConnection(Identity(id, name, description, devicePrompt, _connectTimeoutMs),
            _host, _port, _udid);
    }
}

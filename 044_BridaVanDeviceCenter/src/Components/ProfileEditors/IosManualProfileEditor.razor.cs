using BridaVan.DeviceCenter.Components.ProfileFields;
using BridaVan.Drivers.Ios;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Edits an <see cref="IosSimulatorProfile"/> — a manual iOS simulator target (companion host/port/udid).
/// </summary>
public class IosManualProfileEditor : ProfileEditorBase
{
    private string _host = "";
    private int _port = 10882;
    private string _udid = "";
    private bool _managed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<IosFields>(0);
        builder.AddComponentParameter(1, "Host", _host);
        // With this as the receiver, each field change re-renders this editor with the new value.
        builder.AddComponentParameter(2, "HostChanged", EventCallback.Factory.Create<string>(this, value => _host = value));
        builder.AddComponentParameter(3, "Port", _port);
        builder.AddComponentParameter(4, "PortChanged", EventCallback.Factory.Create<int>(this, value => _port = value));
        builder.AddComponentParameter(5, "Udid", _udid);
        builder.AddComponentParameter(6, "UdidChanged", EventCallback.Factory.Create<string>(this, value => _udid = value));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        if (Initial is IosSimulatorProfile ios)
        {
            _host = ios.Host;
            _port = ios.Port;
            _udid = ios.Udid;
            // No field in this form edits _managed, so it keeps the loaded value and stays false
            // for new profiles.
            _managed = ios.Managed;
        }
    }

    public override ProfileBuildResult Build(string id, string name, string description, string devicePrompt)
    {
        // Null counts as empty, so the host check and the localhost fallback both see a trimmed
        // string.
        string host = (_host ?? "").Trim();
        // Managed profiles skip the host and port checks, so one can be saved with an empty host
        // or an out-of-range port.
        if (!_managed)
        {
            if (string.IsNullOrEmpty(host)) return ProfileBuildResult.Fail("Host is required — the Mac running the idb_companion.");
            if (_port is < 1 or > 65535) return ProfileBuildResult.Fail("Port must be between 1 and 65535.");
        }
        // An empty host is saved as "localhost". The udid is trimmed but may stay empty.
        return ProfileBuildResult.Ok(new IosSimulatorProfile
        {
            Id = id,
            Name = name,
            Description = Trimmed(description),
            DevicePrompt = Trimmed(devicePrompt),
            Icon = Icon("smartphone"),
            Host = host.Length > 0 ? host : "localhost",
            Port = _port,
            Udid = (_udid ?? "").Trim(),
            Managed = _managed,
        });
    }
}

using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.DeviceCenter.Components.ProfileFields;
using BridaVan.Devices.Profiles;
using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Editor for an Android device identified only by its adb serial plus a connect timeout.
/// </summary>
public class AndroidDeviceProfileEditor : ProfileEditorBase
{
    /// <summary>What the default time is to establish a connection.</summary>
    private static readonly TimeSpan ConnectDefault = new AndroidClientSpec("").ConnectLimit();

    /// <summary>Null → "use the default for this device type", rendered as the placeholder.</summary>
    private int? _connectTimeoutMs;

    /// <summary>
    /// Empty until the user types or a stored Android client supplies one; Build passes it on as
    /// is.
    /// </summary>
    private string _serial = "";

    protected override void OnInitialized()
    {
        _connectTimeoutMs = InitialConnectTimeoutMs;
        // A stored device with a different client type leaves the serial empty.
        if (InitialDevice?.Client is AndroidClientSpec client)
        {
            _serial = client.Serial;
        }
    }

    public override ProfileBuildResult Build(string id, string name, string description, string devicePrompt) =>
        DeviceDrafts.AndroidDevice(Identity(id, name, description, devicePrompt, _connectTimeoutMs), _serial);

    /// <summary>
    /// Uses the same section names as the AgentOS editor so either fills the same outlets.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SectionContent>(0);
        builder.AddComponentParameter(1, "SectionName", "bridavan-device-editor-connection");
        builder.AddAttribute(2, "ChildContent", new RenderFragment(BuildConnection));
        builder.CloseComponent();

        builder.OpenComponent<SectionContent>(3);
        builder.AddComponentParameter(4, "SectionName", "bridavan-device-editor-timeouts");
        builder.AddAttribute(5, "ChildContent", new RenderFragment(BuildTimeouts));
        builder.CloseComponent();
    }

    private void BuildConnection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbField>(0);
        builder.AddComponentParameter(1, "Class", "col-span-2");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(0);
            field.AddComponentParameter(1, "For", "android-serial");
            field.AddAttribute(2, "ChildContent", (RenderFragment)(label => label.AddContent(0, "adb serial")));
            field.CloseComponent();

            field.OpenComponent<CodeInput>(3);
            field.AddComponentParameter(4, "Id", "android-serial");
            field.AddComponentParameter(5, "UpdateTiming", UpdateTiming.Immediate);
            field.AddComponentParameter(6, "Placeholder", "from `adb devices` — e.g. emulator-5554 or 192.168.1.20:5555");
            field.AddComponentParameter(7, "Value", _serial);
            field.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
            {
                // Keeps the field non-null so Build never receives a null serial.
                _serial = v ?? "";
            }));
            field.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildTimeouts(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TimeoutFields>(0);
        builder.AddComponentParameter(1, "ConnectDefault", ConnectDefault);
        builder.AddComponentParameter(2, "ConnectTimeoutMs", _connectTimeoutMs);
        builder.AddComponentParameter(3, "ConnectTimeoutMsChanged", EventCallback.Factory.Create<int?>(this, (int? v) => { _connectTimeoutMs = v; }));
        builder.CloseComponent();
    }
}

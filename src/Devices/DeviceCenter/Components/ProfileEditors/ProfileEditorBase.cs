using BridaVan.Devices.Declarations;
using BridaVan.Devices.Profiles;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

/// <summary>What every profile editor needs: the profile being edited (to pre-fill a form), and a way
/// to build one the rules accept.</summary>
public abstract class ProfileEditorBase : ComponentBase
{
    /// <summary>The profile being edited, or <c>null</c> when this is a new one.</summary>
    [Parameter] public Profile? Initial { get; set; }

    /// <summary>The profile's name.</summary>
    [Parameter] public string Name { get; set; } = "";

    /// <summary>Whether this form edits an existing profile rather than creating one.</summary>
    protected bool IsEdit => Initial is not null;

    /// <summary>The parts shared with the device form, tied to the profile being edited.</summary>
    protected DeviceIdentity Identity(string id, string name, string description, string? devicePrompt, int? connectTimeoutMs)
        => new(id, name, description, devicePrompt)
        {
            Stored = Initial, ConnectTimeoutMs = connectTimeoutMs,
        };

    /// <summary>The profile being edited as a device, when it is one.</summary>
    protected DeviceProfile? InitialDevice => Initial as DeviceProfile;

    /// <summary>The connect timeout of the device being edited, in milliseconds, when it has one.</summary>
    protected int? InitialConnectTimeoutMs => InitialDevice?.Client?.ConnectTimeoutMs;

    /// <summary>Builds the profile from the form, or says why it cannot.</summary>
    public abstract ProfileBuildResult Build(string id, string name, string description, string? devicePrompt);
}

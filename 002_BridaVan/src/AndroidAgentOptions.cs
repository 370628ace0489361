using BridaVan.Tools.Android;

namespace BridaVan;

/// <summary>
/// Options for an <see cref="AndroidAgent"/>.
/// </summary>
public sealed class AndroidAgentOptions : AgentOptions
{
    /// <summary>Android device serial number.</summary>
    public string? DeviceSerialNumber { get; set; }

    /// <summary>The device index within the serial list; defaults to zero.</summary>
    public int DeviceIndex { get; set; }

    /// <summary>A custom agent OS; overrides <see cref="DeviceSerialNumber"/> and <see cref="DeviceIndex"/>.</summary>
    public IAndroidAgentOs? AgentOs { get; set; }
}

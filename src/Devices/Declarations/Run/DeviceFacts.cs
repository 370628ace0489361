using BridaVan.Devices.Declarations.Provisioning;
using ProvisioningPlatform = BridaVan.Devices.Declarations.Provisioning.Platform;

namespace BridaVan.Devices.Declarations.Run;

/// <summary>
/// What is known about one device.
/// Every field is optional: a field that was not measured is absent.
/// </summary>
public sealed record DeviceFacts
{
    /// <summary>
    /// The platform the device belongs to.
    /// </summary>
    public ProvisioningPlatform? Os { get; init; }

    /// <summary>
    /// The device's operating system name.
    /// </summary>
    public string? OsName { get; init; }

    /// <summary>
    /// The device's CPU architecture.
    /// </summary>
    public string? Architecture { get; init; }

    /// <summary>
    /// The device model.
    /// </summary>
    public string? Model { get; init; }

    /// <summary>
    /// The name of the simulator behind the device, where there is one.
    /// </summary>
    public string? SimulatorName { get; init; }

    /// <summary>
    /// The screen size.
    /// </summary>
    public ScreenSize? Screen { get; init; }

    /// <summary>
    /// The device's displays; empty when none were reported.
    /// </summary>
    public IReadOnlyList<DisplayFact> Displays { get; init; } = [];

    /// <summary>
    /// The device class, or <see langword="null"/> when none was observed.
    /// </summary>
    public DeviceClass? DeviceClass { get; init; }
}

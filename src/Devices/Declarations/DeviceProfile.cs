using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Declarations;

/// <summary>
/// A reusable definition of a device - a recipe of how to obtain one and drive it, kept independent of any provisioner
/// or agent OS. By contrast, a <see cref="DeviceInstance"/> is a single device already obtained.
/// </summary>
public sealed record DeviceProfile : Profile
{
    /// <summary>
    /// How the device may be obtained. Absent when the device is not something that can be provisioned - for instance
    /// one that is already created externally - or when a caller supplies the device themselves.
    /// </summary>
    public ProvisionSpec? Provision { get; init; }

    /// <summary>How the device is driven.</summary>
    public ClientSpec? Client { get; init; }

    /// <summary>Hints about how to configure and orchestrate the device driver.</summary>
    public DriverSpec? Driver { get; init; }

    /// <summary>The device's surface lifecycle, determined by <see cref="Client" />.</summary>
    public SurfaceLifecycle SurfaceLifecycle =>
        Client is not null && RunPlaceholders.IsRunScoped(Client)
            ? SurfaceLifecycle.RunScoped
            : SurfaceLifecycle.Reusable;
}

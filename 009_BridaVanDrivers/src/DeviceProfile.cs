using BridaVan.Drivers.Provisioning;

namespace BridaVan.Drivers;

public abstract class DeviceProfile
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public ProvisionSpec? Provision { get; init; }

    /// <summary>
    /// Optional display fields; each may be null and must be handled so.
    /// </summary>
    public string? Description { get; init; }
    public string? DevicePrompt { get; init; }
    public string? Icon { get; init; }
}

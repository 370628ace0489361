using BridaVan.Devices.Materialization.Idp;

namespace BridaVan.DeviceManagement.Provisioning.Idp;

/// <summary>
/// Upstream cloud-options response shape.
/// </summary>
public sealed record CloudOptionsResponse
{
    /// <summary>
    /// Null when unset, so callers must handle null as well as empty.
    /// </summary>
    public IReadOnlyList<InstanceTypeInfo>? InstanceTypes { get; init; }

    public IReadOnlyList<VmImageInfo>? Images { get; init; }
}

/// <summary>
/// Upstream instance-type shape.
/// </summary>
public sealed record InstanceTypeInfo
{
    public string? Name { get; init; }

    public string? Description { get; init; }

    /// <summary>
    /// Stays 0 when unset; an int cannot show absence.
    /// </summary>
    public int VCpus { get; init; }

    public int MemoryMb { get; init; }

    public string? Category { get; init; }

    public string? Architecture { get; init; }
}

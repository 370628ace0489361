namespace BridaVan.Drivers;

public sealed class Companion
{
    public required string Name { get; init; }

    public required CompanionDeviceStatus Device { get; init; }
}

public sealed class CompanionDeviceStatus
{
    public required string Name { get; init; }

    /// <summary>
    /// Defaults to empty, so capability-less companions need no initializer.
    /// </summary>
    public IReadOnlyList<Capability> Capabilities { get; init; } = [];
}

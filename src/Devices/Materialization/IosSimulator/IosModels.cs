using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Materialization.IosSimulator;

/// <summary><c>kind: "ios"</c> spec body.</summary>
[SpecKind("ios")]
public sealed record IosProvisionSpec(
    Lifecycle Lifecycle,
    PhaseTimeouts? TimeoutMs = null,
    string SimName = "",
    string? DeviceType = null,
    string? Runtime = null,
    bool Headless = false) : ProvisionSpec("ios", Lifecycle, TimeoutMs)
{
    /// <summary>
    /// Returns the same shared list the instance declares, so the spec and the live instance always
    /// agree on the operations offered.
    /// </summary>
    public override IReadOnlyList<InstanceOperation> DeclaredOperations() => IosSimulatorInstanceOperations.All;
}

/// <summary>An entry of <c>xcrun simctl list devicetypes --json</c> <c>devicetypes[]</c>.</summary>
public sealed record IosDeviceType(string Identifier, string Name, string ProductFamily)
{
    /// <summary>True for iPhone and iPad device types, by product family.</summary>
    public bool IsPhoneOrTablet =>
        ProductFamily.Contains("iPhone", StringComparison.OrdinalIgnoreCase) ||
        ProductFamily.Contains("iPad", StringComparison.OrdinalIgnoreCase);
}

/// <summary>An entry of <c>xcrun simctl list runtimes --json</c> <c>runtimes[]</c>.</summary>
public sealed record IosRuntime(string Identifier, string Name, string Version);

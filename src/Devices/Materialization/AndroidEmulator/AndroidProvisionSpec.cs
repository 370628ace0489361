using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

/// <summary>
/// Targets an Android emulator AVD as a provision spec.
/// </summary>
[SpecKind("android")]
public sealed record AndroidProvisionSpec(
    Lifecycle Lifecycle,
    PhaseTimeouts? TimeoutMs = null,
    string AvdName = "",
    string? SystemImage = null,
    string? DeviceDefinition = null,
    bool Headless = false
) : ProvisionSpec("android", Lifecycle, TimeoutMs)
{
  /// <summary>
  /// Every Android spec reports the same shared operation list, whatever its AVD or image settings.
  /// </summary>
  public override IReadOnlyList<InstanceOperation> DeclaredOperations() => AndroidEmulatorInstanceOperations.All;
}

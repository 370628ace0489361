using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Materialization.Idp;

/// <summary>
///     The spec for one IDP device.
/// </summary>
/// <param name="Lifecycle">The device's lifecycle.</param>
/// <param name="TimeoutMs">The per-phase deadlines; <c>null</c> uses the defaults.</param>
/// <param name="CloudProvider">The cloud provider the instance runs on.</param>
/// <param name="InstanceType">The instance type; <c>null</c> uses the IDP default.</param>
/// <param name="SourceImage">
///     The custom image id to launch from; <c>null</c> launches from the default image.
/// </param>
/// <param name="DiskSizeGb">The system disk size in GB; <c>null</c> uses the IDP default.</param>
/// <param name="PresetId">Pins a deploy preset; <c>null</c> leaves it unpinned.</param>
/// <param name="PresetName">The deploy preset's name.</param>
/// <param name="TerminationMinutes">
///     How long an instance may stay up before it is reclaimed; <c>null</c> uses the IDP default.
/// </param>
/// <param name="Port">The port the agent listens on in the instance; <c>null</c> uses the default.</param>
[SpecKind("idp")]
public sealed record IdpProvisionSpec(
    Lifecycle Lifecycle,
    PhaseTimeouts? TimeoutMs = null,
    int CloudProvider = IdpProvisionSpec.DefaultCloudProvider,
    string? InstanceType = null,
    string? SourceImage = null,
    int? DiskSizeGb = null,
    string? PresetId = null,
    string? PresetName = null,
    int? TerminationMinutes = null,
    int? Port = null
)
    : ProvisionSpec("idp", Lifecycle, TimeoutMs)
{
    /// <summary>The default cloud provider.</summary>
    public const int DefaultCloudProvider = 2;

    /// <summary>The operation set an IDP device offers.</summary>
    public override IReadOnlyList<InstanceOperation> DeclaredOperations() => IdpInstanceOperations.All;
}

using BridaVan.Devices.Declarations.Setup;

namespace BridaVan.Devices.Materialization.Idp;

/// <summary>Access to the IDP: an endpoint and an API key, as the provisioner reads them.</summary>
public sealed class IdpAccessSetup(IdpProvisioner provisioner)
    : SetupBase("idp-access", "IDP access", purpose: "The IDP endpoint and your API key, which remote VMs are created with.")
{
    protected override async Task<IReadOnlyList<Prerequisite>> ReadPrerequisitesAsync(CancellationToken cancellationToken)
        => provisioner.PrerequisitesOf(await provisioner.ReadConfigurationAsync(cancellationToken));
}

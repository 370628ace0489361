using BridaVan.Projects.Ports;
using BridaVan.Shared.Entitlements;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// The desktop's forge rights, from its entitlement: an entitled app may forge, and only the hub, whose model
/// transcribes it, takes a video.
/// </summary>
public sealed class AppForgeEntitlements(EntitlementService entitlements) : IForgeEntitlements
{
    public bool HasModel => entitlements.IsEntitled;

    public bool VideoAllowed => entitlements.Current is HubEntitlement;
}

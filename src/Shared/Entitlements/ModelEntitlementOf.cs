using BridaVan.AppData.Models;

namespace BridaVan.Shared.Entitlements;

/// <summary>
/// Maps an entitlement to the guard on cached model reads. A hub entitlement for a bridavan
/// employee is matched before the general hub case, and anything unrecognised gets no model access.
/// </summary>
public static class ModelEntitlementOf
{
    /// <summary>
    /// What a cached model read is guarded by, for the given entitlement.
    /// </summary>
    public static ModelEntitlement ToModelEntitlement(this Entitlement entitlement) => entitlement switch
    {
        LicenseEntitlement => ModelEntitlement.License,
        HubEntitlement hub when hub.IsBridaVanEmployee => ModelEntitlement.BridaVanOrganization,
        HubEntitlement => ModelEntitlement.Organization,
        _ => ModelEntitlement.None,
    };
}

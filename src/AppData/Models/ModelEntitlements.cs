using BridaVan.Shared;

namespace BridaVan.AppData.Models;

/// <summary>Presentation for <see cref="ModelEntitlement"/>.</summary>
public static class ModelEntitlements
{
    /// <summary>The entitlement named to the operator, in their own words.</summary>
    public static string Label(this ModelEntitlement entitlement) => entitlement switch
    {
        ModelEntitlement.License => "local license",
        ModelEntitlement.BridaVanHub => "BridaVan Hub",
        ModelEntitlement.BridaVanHubEmployee => "BridaVan Hub (BridaVan employee)",
        _ => "not signed in"
    };
}

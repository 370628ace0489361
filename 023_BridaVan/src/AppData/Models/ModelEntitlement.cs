namespace BridaVan.AppData.Models;

/// <summary>
/// Entitlement scopes the app-data model-download catalog understands.
/// </summary>
public enum ModelEntitlement
{
    /// <summary>
    /// No entitlement scope is required.
    /// </summary>
    None,
    License,
    BridaVanHub,
    BridaVanHubEmployee
}

namespace BridaVan.AppData.Models;

/// <summary>What entitles the user to a model.</summary>
public enum ModelEntitlement
{
    /// <summary>No entitlement.</summary>
    None = 0,

    /// <summary>A license.</summary>
    License = 1,

    /// <summary>A hub account.</summary>
    BridaVanHub = 2,

    /// <summary>A hub account of an employee.</summary>
    BridaVanHubEmployee = 3,
}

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

    /// <summary>Full access where no entitlement service decides; allows no own model.</summary>
    Full = 4,

    /// <summary>An air-gapped installation.</summary>
    AirGap = 5,

    // Other names of the entitlements above, as the callers use them.
    InferenceApi = None, Local = License, Hub = BridaVanHub, Organization = BridaVanHub, Workspace = BridaVanHub,
    SignedIn = BridaVanHub, Customer = BridaVanHub, Staff = BridaVanHubEmployee, BridaVanOrganization = BridaVanHubEmployee,
}

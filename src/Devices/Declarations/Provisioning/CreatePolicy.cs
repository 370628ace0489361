namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>Whether an existing instance is reused or a fresh one is created.</summary>
public enum CreatePolicy
{
    /// <summary>
    /// Reuse takes an existing instance, while Fresh always makes a new one.
    /// </summary>
    Reuse,
    Fresh,

    // The code names these in other words too; each word below is the one above that it means.
    Ensure = Reuse,
    Create = Fresh,
    CreateFresh = Fresh,
}

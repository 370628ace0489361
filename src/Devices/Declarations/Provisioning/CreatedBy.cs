namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>Whether an instance was self-created or adopted.</summary>
public enum CreatedBy
{
    /// <summary>
    /// Separates instances this agent made itself from existing ones it took over.
    /// </summary>
    Self,
    Adopted,

    // The providers and services name the two in their own words; each word below is the one
    // above that it means.
    AppUser = Self,
    Provisioner = Self,
    Profile = Self,
    Operation = Self,
    External = Adopted,
    Editor = Adopted,
    User = Adopted,
}

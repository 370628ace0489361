namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>Whether an instance was self-created or adopted.</summary>
public enum CreatedBy
{
    /// <summary>
    /// Separates instances this agent made itself from existing ones it took over.
    /// </summary>
    Self,
    Adopted
}

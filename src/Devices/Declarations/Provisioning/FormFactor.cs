namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>The form factor of a provisioned instance.</summary>
public enum FormFactor
{
    /// <summary>
    /// The kind of machine an instance runs as.
    /// </summary>
    Simulator,
    Emulator,
    Desktop,

    // The code names these in other words too; each word below is the one above that it means.
    Handheld = Emulator,
    Single = Simulator,
}

namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>Operating platforms targets can be offered for.</summary>
public enum Platform
{
    /// <summary>
    /// Includes desktop platforms, although TargetType only distinguishes Mobile from RemoteVm.
    /// </summary>
    Ios,
    Android,
    Windows,
    MacOS,
    Linux
}

/// <summary>The kind of target a provisioner can offer.</summary>
public enum TargetType
{
    /// <summary>Phone/tablet.</summary>
    Mobile,

    /// <summary>Remote VM.</summary>
    RemoteVm,

    // The code names these in other words too; each word below is the one above that it means.
    Local = Mobile,
    Device = Mobile,
    VirtualMachine = RemoteVm,
}

namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// The spec families.
/// </summary>
public enum SpecFamily
{
    /// <summary>A provision spec: an open machine a client gets made on.</summary>
    Provision,

    /// <summary>A client spec.</summary>
    Client,

    /// <summary>A driver spec.</summary>
    Driver,
}

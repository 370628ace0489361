namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>Operations required of every provisioned instance (the listing is still provider-discovered).</summary>
public static class InstanceOperations
{
    /// <summary>
    /// These ids are looked up through IInstance.Declared, which returns null when a provider lacks
    /// the operation.
    /// </summary>
    public const string Create = "create";
    public const string Start = "start";
    public const string Stop = "stop";
    public const string Delete = "delete";
}

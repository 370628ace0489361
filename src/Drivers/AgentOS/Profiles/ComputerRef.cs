namespace BridaVan.Drivers.AgentOS.Profiles;

/// <summary>
/// Names a remote computer the agent connects to.
/// </summary>
public sealed class ComputerRef
{
    /// <summary>
    /// Computer name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Agent host.
    /// </summary>
    /// <defaultvalue>localhost</defaultvalue>
    public string Host { get; init; } = "localhost";

    /// <summary>
    /// Agent port.
    /// </summary>
    /// <defaultvalue>26000</defaultvalue>
    public int Port { get; init; } = 26000;

    /// <summary>
    /// Display index for capture and pointer events.
    /// </summary>
    /// <defaultvalue>1</defaultvalue>
    public int Display { get; init; } = 1;
}

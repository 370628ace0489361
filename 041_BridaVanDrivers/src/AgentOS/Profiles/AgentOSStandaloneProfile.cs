namespace BridaVan.Drivers.AgentOS.Profiles;

/// <summary>
/// Describes a Standalone AgentOS target — an agent the driver connects to directly.
/// </summary>
public sealed class AgentOSStandaloneProfile : DeviceProfile
{
    /// <summary>
    /// Agent host.
    /// </summary>
    /// <defaultvalue>localhost</defaultvalue>
    public string Host { get; init; } = "localhost";

    /// <summary>
    /// Agent port.
    /// </summary>
    /// <defaultvalue>23000</defaultvalue>
    public int Port { get; init; } = 23000;

    /// <summary>
    /// If <see langword="true"/>, the underlying transport will use the OS-configured proxy.
    /// </summary>
    /// <defaultvalue>false</defaultvalue>
    public bool UseSystemProxy { get; init; } = false;

    /// <summary>
    /// Display to capture from and address pointer events to.
    /// </summary>
    /// <defaultvalue>Display 1</defaultvalue>
    public DisplayConfig Display { get; init; } = new() { Id = 1};

    /// <summary>
    /// Which user session the driver attaches to, and how it is brought onto the screen.
    /// </summary>
    /// <defaultvalue>Current user, foreground</defaultvalue>
    public UserSessionConfig UserSession { get; init; } = new() { Acquire = new CurrentConfig { }, Mode = new ForegroundConfig { } };
}

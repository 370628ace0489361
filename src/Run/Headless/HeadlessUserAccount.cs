using BridaVan.Projects.Ports;

namespace BridaVan.Run.Headless;

/// <summary>
/// The account for the headless host, from the CLI's persisted sign-in.
/// </summary>
internal sealed class HeadlessUserAccount : IUserAccount
{
    private readonly CliConfiguration configuration;

    public HeadlessUserAccount(CliConfiguration configuration)
    {
        this.configuration = configuration;
    }
    /// <summary>Signed in when there are hub credentials.</summary>
    public bool SignedIn => configuration.Hub != null;

    /// <summary>Whether the hub credentials belong to an BridaVan employee.</summary>
    public bool BridaVanEmployee => configuration.Hub?.BridaVanEmployee == true;
}

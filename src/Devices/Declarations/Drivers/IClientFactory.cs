namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>Builds the shared Client per transport kind; the pool key decides reuse separately.</summary>
public interface IClientFactory
{
    /// <summary>True for profiles this factory owns.</summary>
    bool Supports(DeviceProfile profile);

    /// <summary>The pool key identifying the client for <paramref name="profile"/>.</summary>
    string PoolKey(DeviceProfile profile);

    /// <summary>Builds a Client for <paramref name="profile"/>.</summary>
    Client Create(DeviceProfile profile, bool pooled);
}

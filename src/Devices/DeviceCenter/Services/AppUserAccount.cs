using BridaVan.Projects.Ports;
using BridaVan.TestCenter;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Devices.DeviceCenter.Services;

/// <summary>The host's account, over its auth session (no session configured is anonymous).</summary>
public sealed class AppUserAccount(IServiceProvider services) : IUserAccount
{
    /// <summary>
    /// Looked up on every access; with no IAuthSession registered, the user counts as signed out
    /// and not an employee.
    /// </summary>
    private IAuthSession? Session => services.GetService<IAuthSession>();

    /// <inheritdoc/>
    public bool SignedIn => Session?.IsAuthenticated ?? false;

    /// <inheritdoc/>
    public bool BridaVanEmployee => SignedIn && global::BridaVan.Shared.Auth.BridaVanEmployee.Is(Session?.User);
}

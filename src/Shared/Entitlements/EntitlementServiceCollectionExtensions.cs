using BridaVan.Shared.Auth;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Shared.Entitlements;

/// <summary>Registers the entitlement services.</summary>
public static class EntitlementServiceCollectionExtensions
{
    /// <summary>
    /// Adds <see cref="EntitlementService"/> over the licence key stored in the configuration, the licence server, and
    /// the sign-in (<see cref="IAuthSession"/>) where the host registers one.
    /// </summary>
    public static IServiceCollection AddEntitlements(this IServiceCollection services)
    {
        services.AddHttpClient();
        services.AddSingleton<ILicenseKeyStore>(sp => new SecureLicenseKeyStore(sp.GetRequiredService<BridaVan.Configuration.IConfigService>()));
        services.AddSingleton(sp => new LicenseServer(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(LicenseServer)), sp.GetService<IConfiguration>()));
        services.AddSingleton(sp => new EntitlementService(
            sp.GetRequiredService<ILicenseKeyStore>(), sp.GetRequiredService<LicenseServer>(), sp.GetService<IAuthSession>()));
        return services;
    }
}

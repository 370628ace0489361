namespace BridaVan.Configuration;

using System.Linq;
using BridaVan.Persistence;

/// <summary>The scope checks of <see cref="ConfigSchemaChecks"/>.</summary>
internal static partial class ConfigSchemaChecks
{
    /// <summary>
    /// A section's default scope must be one it allows and one that keeps configuration, and a section holding a
    /// secret may not travel with the project or the user.
    /// </summary>
    private static void CheckScopes(ConfigSchema catalog, ConfigSectionType section)
    {
        if (section.Scopes is not { HasDefault: true } scopes)
        {
            return;
        }

        if (!scopes.Allowed.Contains(scopes.Default))
        {
            throw new ConfigSchemaInvalidException($"Section '{section.Key}' defaults to {scopes.Default}, which it does not allow.");
        }

        if (NoConfiguration.Contains(scopes.Default))
        {
            throw new ConfigSchemaInvalidException($"Section '{section.Key}' defaults to {scopes.Default}, which keeps no configuration.");
        }

        var secret = catalog.Fields.FirstOrDefault(f => f.Secret && f.Section == section.Key);
        if (secret is not null && scopes.Allowed.Where(s => Travelling.Contains(s)).Select(s => (PersistenceScope?)s).FirstOrDefault() is { } travelling)
        {
            throw new ConfigSchemaInvalidException($"'{secret.Path}' is a secret, but its section may be kept at {travelling}, which travels.");
        }
    }
}

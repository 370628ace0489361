using System.Reflection;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// The configuration's catalog for the model provider without its host's sections: everything for editing it works without them.
/// </summary>
public static class ModelProviderParts
{
    /// <summary>
    /// Both assemblies are scanned, so the sections declared here join those of UserConfigs.
    /// </summary>
    public static ConfigSchema Catalog => UserConfigs.CatalogOf([typeof(UserConfigs).Assembly, typeof(ModelProviderParts).Assembly]);
}

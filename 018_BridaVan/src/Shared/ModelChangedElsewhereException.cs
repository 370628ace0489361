using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// A model write refused because its section was changed elsewhere.
/// </summary>
public sealed class ModelChangedElsewhereException : ConfigException
{
    /// <summary>The section that changed.</summary>
    public string Section { get; }
}

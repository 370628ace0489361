using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// A model write refused because its section was changed elsewhere.
/// </summary>
public sealed class ModelChangedElsewhereException(string section) : ConfigException(
    $"The configuration changed while the model settings were open: '{section}' is not the decision the form edited, so no edit was written.")
{
    /// <summary>The section that changed.</summary>
    public string Section { get; } = section;
}

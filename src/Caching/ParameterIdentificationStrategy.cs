namespace BridaVan.Caching;

/// <summary>
/// Selects whether replay parameters are identified by the model or taken from a preset.
/// </summary>
public enum ParameterIdentificationStrategy
{
    Llm,
    Preset
}

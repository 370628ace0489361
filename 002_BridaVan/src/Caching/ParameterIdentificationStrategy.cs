namespace BridaVan.Caching;

/// <summary>
/// Represents the strategy for identifying dynamic values (parameters)
/// in an agent observation when storing it in the trajectory cache.
/// </summary>
public enum ParameterIdentificationStrategy
{
    /// <summary>
    /// Uses an LLM to decide which string values in the tool input are
    /// dynamic parameters that must be replaced with template placeholders.
    /// </summary>
    Llm,

    /// <summary>
    /// Deprecated. Has no effect: preset parameters are now identified by the
    /// built-in <c>PresetParameterIdentifier</c>, which is always run when
    /// identification is enabled, regardless of this setting.
    /// </summary>
    Preset
}

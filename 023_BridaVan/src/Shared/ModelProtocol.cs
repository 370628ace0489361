namespace BridaVan.Shared;

/// <summary>The wire protocol a custom model connection speaks — the OpenAI-compatible chat completions
/// protocol or Anthropic's messages protocol.</summary>
public enum ModelProtocol
{
    /// <summary>
    /// The wire name matches the "openai-compatible" provider id used by the factory.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("openai-compatible")]
    OpenAiCompatible,
    /// <summary>
    /// Wire name matches the "anthropic" provider id.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("anthropic")]
    Anthropic
}

namespace BridaVan.Shared;

/// <summary>The model provider identifiers the authoring configuration carries.</summary>
public enum ModelProvider
{
    /// <summary>
    /// Corresponds to the "bridavan" provider id.
    /// </summary>
    BridaVan,
    Anthropic,
    OpenAI,
    /// <summary>OpenAI's Chat Completions wire against another endpoint.</summary>
    OpenAICompatible,
    /// <summary>
    /// Vertex needs a project and location, not an endpoint URL.
    /// </summary>
    Vertex
}

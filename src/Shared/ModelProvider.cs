namespace BridaVan.Shared;

/// <summary>The kind of model provider a selection resolves to.</summary>
public enum ModelProvider
{
    /// <summary>The bridavan backend.</summary>
    BridaVan = 0,

    /// <summary>Anthropic's protocol.</summary>
    Anthropic = 1,

    /// <summary>OpenAI's own protocol.</summary>
    OpenAI = 2,

    /// <summary>An OpenAI-compatible protocol.</summary>
    OpenAICompatible = 3,

    /// <summary>Google Vertex.</summary>
    Vertex = 4,

    /// <summary>No provider chosen.</summary>
    None = -1,
}

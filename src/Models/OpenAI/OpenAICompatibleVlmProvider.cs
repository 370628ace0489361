namespace BridaVan.Models.OpenAI;

/// <summary>
/// <see cref="IVlmProvider"/> for any OpenAI-compatible chat-completions server (vLLM, Ollama,
/// OpenRouter, Vertex AI's OpenAI endpoint, ...), addressed by its full endpoint URL.
/// </summary>
public sealed class OpenAICompatibleVlmProvider(OpenAICompatibleVlmProviderOptions options)
    : OpenAIVlmProvider(options, "openai-compatible");

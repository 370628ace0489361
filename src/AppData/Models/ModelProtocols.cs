using BridaVan.Shared;
using System;

namespace BridaVan.AppData.Models;

/// <summary>
/// Pure classification of a configured model's protocol, named in one place so every
/// caller decides it the same way.
/// </summary>
public static class ModelProtocols
{
    /// <summary>The channel kind a target's native protocol serves, given the model and endpoint named alongside it.</summary>
    public static ModelProvider Detect(ModelBridgeTarget target, string modelId, string endpoint)
    {
        var isClaude = IsClaude(modelId);
        // Azure decides by endpoint path alone, whatever the model id; elsewhere a Claude id on an
        // endpoint ending in "/v1" is still served as OpenAI.
        return target switch
        {
            ModelBridgeTarget.Azure =>
                Trimmed(endpoint).EndsWith("/anthropic", StringComparison.OrdinalIgnoreCase)
                    ? ModelProvider.Anthropic : ModelProvider.OpenAI,
            ModelBridgeTarget.Vertex => isClaude ? ModelProvider.Anthropic : ModelProvider.OpenAI,
            _ => isClaude && !IsOpenAiStyle(endpoint) ? ModelProvider.Anthropic : ModelProvider.OpenAI
        };
    }

    /// <summary>The model id has the Claude naming scheme.</summary>
    public static bool IsClaude(string? modelId) =>
        modelId?.Contains("claude", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>The endpoint looks OpenAI-style — a <c>/v1</c> path.</summary>
    public static bool IsOpenAiStyle(string? endpoint) =>
        Trimmed(endpoint).EndsWith("/v1", StringComparison.OrdinalIgnoreCase);

    static string Trimmed(string? endpoint) => (endpoint ?? "").Trim().TrimEnd('/');
}

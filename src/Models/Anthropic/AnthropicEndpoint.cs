using BridaVan.Models.Google;

namespace BridaVan.Models.Anthropic;

/// <summary>
/// Where an Anthropic Messages API request goes: Anthropic's own API (or a compatible base URL),
/// a proxy's full messages URL, or Claude on Vertex AI, where the model is part of the URL and
/// the body names the Vertex API version instead.
/// </summary>
public sealed class AnthropicEndpoint
{
    private readonly Func<string, Uri> _url;

    private AnthropicEndpoint(Func<string, Uri> url, string? bodyVersion)
    {
        _url = url;
        BodyVersion = bodyVersion;
    }

    /// <summary>The <c>anthropic_version</c> the body carries (Vertex AI), or null to send the model and the version header.</summary>
    internal string? BodyVersion { get; }

    internal Uri Resolve(string modelId) => _url(modelId);

    /// <summary>Anthropic's API, or a compatible server at <paramref name="baseUrl"/> (with or without "/v1").</summary>
    internal static AnthropicEndpoint Direct(string? baseUrl)
    {
        var root = (baseUrl ?? "https://api.anthropic.com").TrimEnd('/');
        var url = new Uri(root.EndsWith("/v1/messages", StringComparison.Ordinal) ? root
            : root.EndsWith("/v1", StringComparison.Ordinal) ? root + "/messages" : root + "/v1/messages");
        return new(_ => url, null);
    }

    /// <summary>A full messages URL, used verbatim (the BridaVan gateway's proxy).</summary>
    internal static AnthropicEndpoint Messages(Uri url) => new(_ => url, null);

    /// <summary>
    /// Claude on Vertex AI: <c>.../projects/{project}/locations/{location}/publishers/anthropic/models/{model}:rawPredict</c>.
    /// Missing or malformed values fail when the endpoint is first used.
    /// </summary>
    public static AnthropicEndpoint Vertex(string? projectId, string? location) => new(
        modelId => new Uri(VertexAI.ProjectBase(
                VertexAI.ResolveProjectId(projectId, $"{nameof(AnthropicEndpoint)}.{nameof(Vertex)}(projectId)"),
                VertexAI.ResolveLocation(location, $"{nameof(AnthropicEndpoint)}.{nameof(Vertex)}(location)"))
            + $"/publishers/anthropic/models/{Uri.EscapeDataString(modelId)}:rawPredict"),
        "vertex-2023-10-16");
}

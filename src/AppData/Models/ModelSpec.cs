using System;

namespace BridaVan.AppData.Models;

/// <summary>
/// A model the client configures and the task would otherwise pass on the command line, as
/// plain values. Its protocol is detected through <see cref="ModelProtocols.Detect"/>.
/// </summary>
public sealed record ModelSpec(
    string ProviderId,
    string ModelId,
    string ApiKey,
    string EndpointUrl,
    string CoordinateSystem,
    int? MaxImageEdge,
    bool NativeScreenshot)
{
    /// <summary>The provider id of the Vertex integration.</summary>
    public const string VertexProviderId = "vertex";

    /// <summary>Vertex's own parameters, when the model runs on Vertex.</summary>
    public VertexSpec? Vertex { get; init; }

    /// <summary>A human-facing name for runs and logs; empty when none was given.</summary>
    public string Label { get; init; } = "";

    /// <summary>The environment variable the vendor's key is read from; see <see cref="VendorKeyVariableOf"/>.</summary>
    public string? VendorKeyVariable { get; init; }

    /// <summary>The environment variable holding the vendor's api key for an integration.</summary>
    /// <param name="kind">The integration the task names, such as <c>anthropic</c> or <c>openai</c>.</param>
    /// <param name="endpoint">The task's endpoint; an OpenAI integration with its own endpoint has no vendor variable.</param>
    /// <returns>
    /// <c>ANTHROPIC_API_KEY</c> for Anthropic, <c>OPENAI_API_KEY</c> for OpenAI without an endpoint;
    /// <see langword="null"/> otherwise.
    /// </returns>
    public static string? VendorKeyVariableOf(string kind, string endpoint) => kind switch
    {
        "anthropic" => "ANTHROPIC_API_KEY",
        "openai" when string.IsNullOrEmpty(endpoint) => "OPENAI_API_KEY",
        _ => null
    };

    /// <summary>
    /// Fill an empty key from the vendor api-key variable; a key already on the spec, or a
    /// variable that yields nothing, leaves the spec unchanged.
    /// </summary>
    public ModelSpec WithVendorKey(Func<string, string?> variable)
    {
        // The variable is consulted only when both a variable name is set and the key is empty or
        // null; otherwise it is never called.
        var key = VendorKeyVariable is { } name && string.IsNullOrEmpty(ApiKey)
            ? variable(name)
            : null;
        // An empty or null result from the variable counts as nothing found, so the same instance
        // comes back rather than a copy with an empty key. For example, ApiKey "" with
        // VendorKeyVariable "ANTHROPIC_API_KEY" and that variable yielding "k1" gives a copy whose
        // ApiKey is "k1".
        return key is { Length: > 0 } found ? this with { ApiKey = found } : this;
    }
}

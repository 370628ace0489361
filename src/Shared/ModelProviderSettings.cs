using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BridaVan.Shared;

/// <summary>
/// Connection details saved for a provider — everything except the API key, with
/// <see cref="HasApiKey"/> telling whether one is set.
/// </summary>
/// <param name="ModelId">
/// The model to wire up against the endpoint.
/// </param>
/// <param name="EndpointUrl">
/// The endpoint URL supplied for the provider.
/// </param>
/// <param name="CoordinateSystem">
/// How the provider's coordinates are interpreted; <c>Auto</c> by default.
/// </param>
/// <param name="MaxImageEdge">
/// Longest edge (in logical pixels) the agent's screenshots are downscaled to
/// before upload, preserving the screen's aspect ratio. Smaller images cost the
/// provider fewer vision tokens per step. Null uses the default.
/// </param>
/// <param name="UseNativeScreenshot">
/// When true, uploads each step's screenshot at its captured resolution — bypassing
/// <c>MaxImageEdge</c>.
/// </param>
/// <param name="MaxInputTokens">
/// Hard ceiling on the prompt token count the agent is willing to send. Null uses
/// the default.
/// </param>
/// <param name="TruncationThreshold">
/// The fraction of <c>MaxInputTokens</c> below which the transcript is kept at full
/// resolution; above it, earlier screenshots are downscaled further. Null uses the
/// default.
/// </param>
/// <param name="BridgeTarget">
/// The upstream a bridged model's requests are forwarded to; <c>Other</c> by default.
/// </param>
/// <param name="Vertex">
/// The target of a model behind a Vertex AI key; see <see cref="VertexTarget"/>.
/// </param>
public sealed record ModelProviderSettings(
    ModelProvider Provider,
    string ModelId,
    string EndpointUrl,
    bool HasApiKey,
    bool Validated,
    CoordinateSystemSetting CoordinateSystem = CoordinateSystemSetting.Auto,
    int? MaxImageEdge = null,
    bool UseNativeScreenshot = false,
    int? MaxInputTokens = null,
    double? TruncationThreshold = null,
    ModelBridgeTarget BridgeTarget = ModelBridgeTarget.Other,
    VertexTarget? Vertex = null);

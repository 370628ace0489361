using System.Text.Json.Serialization.Metadata;

namespace BridaVan.Shared;

/// <summary>
/// The Google Cloud project and region a Vertex AI request is sent to.
/// </summary>
public sealed record VertexTarget(string ProjectId, string Location);

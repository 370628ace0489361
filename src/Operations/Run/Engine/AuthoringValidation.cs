using System.Text.Json.Serialization;

using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine;

/// <summary>Validation probe provider — tests swap it for a deterministic stand-in.</summary>
public delegate IVlmProvider ValidationProviderFactory(string provider, string? modelId, string? apiKey, string? endpointUrl);

/// <summary>Vertex validation probe provider — builds a provider from the given project, location and optional
/// credentials.</summary>
public delegate IVlmProvider VertexValidationProviderFactory(string? modelId, string? projectId, string? location, string? credentialsJson);

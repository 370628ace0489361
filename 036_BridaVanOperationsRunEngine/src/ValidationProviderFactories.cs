namespace BridaVan.Operations.Run.Engine;

using BridaVan.Models;

/// <summary>
/// Builds a validation model from a provider name and key-based settings.
/// </summary>
public delegate IVlmProvider ValidationProviderFactory(string provider, string modelId, string apiKey, string endpointUrl);

/// <summary>
/// Vertex takes a project, location and credentials JSON instead of an API key and endpoint.
/// </summary>
public delegate IVlmProvider VertexValidationProviderFactory(string modelId, string projectId, string location, string credentialsJson);

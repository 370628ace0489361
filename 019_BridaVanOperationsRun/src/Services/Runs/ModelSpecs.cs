using BridaVan.AppData.Models;
using BridaVan.Conversations.Truncation;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>Builds the engine's model objects from an AppData <see cref="ModelSpec"/>.</summary>
internal static class ModelSpecs
{
	/// <summary>
	/// Only the exact, case-sensitive id "vertex" takes the Vertex path; its settings come from
	/// spec.Vertex and may each be null, while ApiKey and EndpointUrl are ignored there. Every
	/// other id goes to the generic factory.
	/// </summary>
	public static IVlmProvider Create(ModelSpec spec) =>
		spec.ProviderId == "vertex"
			? VlmProviderFactory.CreateVertex(
				spec.ModelId, spec.Vertex?.ProjectId, spec.Vertex?.Location, spec.Vertex?.CredentialsJson,
				spec.CoordinateSystem, spec.MaxImageEdge, spec.NativeScreenshot)
			: VlmProviderFactory.Create(
				spec.ProviderId, spec.ModelId, spec.ApiKey, spec.EndpointUrl,
				spec.CoordinateSystem, spec.MaxImageEdge, spec.NativeScreenshot);

	/// <summary>
	/// A summarizing strategy when truncation is enabled (no provider or logger wired here);
	/// null otherwise.
	/// </summary>
	public static ITruncationStrategy Truncation(TruncationSpec? spec) =>
		spec is null
			? null!
			: new SummarizingTruncationStrategy(
				minMessagesToKeep: 10,
				maxTokensToKeep: 100_000,
				maxInputTokens: spec.MaxInputTokens,
				threshold: spec.Threshold);
}

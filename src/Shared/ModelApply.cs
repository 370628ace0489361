using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// What the Models page sends to apply a model selection: the chosen model, the typed
/// fields of its section and its overrides, plus the write-only credentials and the
/// coordinate setting that lives apart from the model.
/// </summary>
public sealed record ModelApply(
	ModelProvider Provider,
	string ModelId,
	string? EndpointUrl,
	ModelBridgeTarget BridgeTarget,
	VertexTarget? Vertex
) {
	/// <summary>
	/// Kept outside the constructor because it is a setting apart from the model; when omitted it
	/// takes the enum's default member.
	/// </summary>
	public CoordinateSystemSetting CoordinateSystem { get; init; }
	public bool UseNativeScreenshot { get; init; }
	/// <summary>
	/// Starts as an empty overrides record with every field null, so a caller that sets nothing
	/// still sends a non-null value.
	/// </summary>
	public ModelOverrides Overrides { get; init; } = new();

	/// <summary>A write-only API key.</summary>
	public string? NewApiKey { get; init; }

	/// <summary>The service-account JSON as typed.</summary>
	public string? NewVertexCredentials { get; init; }

	/// <summary>
	/// A separate flag from NewVertexCredentials, so that a null credential can mean "leave as is"
	/// while this flag asks for removal.
	/// </summary>
	public bool DropVertexCredentials { get; init; }

	/// <summary>
	/// The config document the page opened the Models page with — the base the overlaid records
	/// were produced against.
	/// </summary>
	public ModelProviderSettings? Opened { get; init; }

	/// <summary>
	/// Set when the operator opted to save despite a failed check.
	/// </summary>
	public bool Validated { get; init; }

	/// <summary>The bridge tab a non-Vertex selection belongs to (the value is meaningless for Vertex).</summary>
	public ModelBridgeTarget Tab =>
		Provider == ModelProvider.Vertex ? ModelBridgeTarget.Vertex : BridgeTarget;
}

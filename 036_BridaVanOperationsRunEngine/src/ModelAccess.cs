namespace BridaVan.Operations.Run.Engine;

public sealed record ModelAccess(string Provider, string Remedy)
{
	/// <summary>
	/// Fallback when the provider behind a failure can't be named.
	/// </summary>
	public static ModelAccess Unknown { get; } = new("The model provider", "Check the model's credentials.");
}

namespace BridaVan.Shared;

/// <summary>
/// What the agent reports after an apply: whether the write just dropped a credential,
/// and every downgrade or probe failure that must be surfaced.
/// </summary>
public sealed record ModelApplied(bool CredentialsDropped)
{
	/// <summary>
	/// Defaults to an empty list, so consumers may enumerate it without a null check when nothing
	/// was downgraded or failed.
	/// </summary>
	public IReadOnlyList<string> Shadowed { get; init; } = [];
}

namespace BridaVan.Operations.Run.Host;

/// <summary>
/// Identity and workspace facts of the run host's sign-in.
/// </summary>
public sealed record RunHostSignIn(
    string Email,
    string WorkspaceName,
    DateTimeOffset? EndsAt);

using BridaVan.AppData.Auth;

namespace BridaVan.Run.Headless;

/// <summary>How a call to the sign-in service ended: its tokens, or the error it answered and its description.</summary>
internal sealed record CliAuth0Outcome(CliTokens? Tokens, string? Error, string? Description = null);

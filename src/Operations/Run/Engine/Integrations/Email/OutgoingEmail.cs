namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// <summary>
/// What a test asks to have sent. The sender itself is never a parameter — an integration's
/// From comes from its own configuration, so a step cannot choose who it appears to come from.
/// </summary>
public sealed record OutgoingEmail(
    string To,
    string Subject,
    string Body,
    string? Cc = null);

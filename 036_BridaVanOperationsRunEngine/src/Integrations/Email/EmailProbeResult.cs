namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// <summary>
/// The outcome of an email reachability check: success flag and a message.
/// </summary>
public sealed record EmailProbeResult(bool Ok, string Message);

namespace BridaVan.Operations.Run.Engine.Totp;

/// <summary>
/// A time-based code together with how long it remains valid — one code lasts a
/// whole window, so the countdown is part of what a caller may want to show.
/// </summary>
public sealed record AuthenticatorCode(string Code, int SecondsRemaining);

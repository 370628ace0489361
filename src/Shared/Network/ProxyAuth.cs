using System.ComponentModel;
using System.Text.Json.Serialization;
using BridaVan.Configuration;

namespace BridaVan.Shared.Network;

/// <summary>
/// How the application authenticates at the proxy. Unlike the BridaVan service address, this never reaches the agent.
/// </summary>
[Description("How BridaVan signs in to the proxy: auto, none, windows-auth or credentials.")]
[AppliesAfterRestart]
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
public abstract record ProxyAuth : IBridaVanConfig;

/// <summary>The authentication is chosen automatically.</summary>
[ConfigVariant("auto")]
public sealed record AutoAuth : ProxyAuth;

/// <summary>The proxy answers without asking for authentication.</summary>
[ConfigVariant("none")]
public sealed record NoAuth : ProxyAuth;

/// <summary>Windows answers the proxy's challenge with the current user's own account.</summary>
[ConfigVariant("windows-auth")]
public sealed record WindowsAuth : ProxyAuth;

/// <summary>A basic account for a proxy that does not use Windows logons.</summary>
[ConfigVariant("credentials")]
public sealed record CredentialsAuth : ProxyAuth
{
    /// <summary>The proxy user; <c>DOMAIN\user</c> is honored.</summary>
    [Description("The proxy user; DOMAIN\\user is honored.")]
    public required string Username { get; init; }

    /// <summary>The proxy password; none sends the user without one, as BridaVan Desktop has always allowed.</summary>
    [Description("The proxy password; none sends the user without one, as BridaVan Desktop has always allowed.")]
    [Secret]
    public string? Password { get; init; }
}

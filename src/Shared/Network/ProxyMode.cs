namespace BridaVan.Shared.Network;

/// <summary>How this machine reaches the network.</summary>
public enum ProxyMode
{
	/// <summary>Follow the machine's own proxy and auto-proxy configuration.</summary>
	System,

	/// <summary>Use one proxy address, the same behind every host.</summary>
	Manual,

	/// <summary>Connect straight to the network, ignoring any proxy.</summary>
	Direct,
}

/// <summary>How to authenticate at the chosen proxy.</summary>
public enum ProxyAuthMode
{
	/// <summary>
	/// Auto is also what the configuration falls back to when credentials lack a username.
	/// </summary>
	None,
	WindowsIntegrated,
	Credentials,
	Auto,
}

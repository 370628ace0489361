using BridaVan.Configuration;
using BridaVan.Persistence;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BridaVan.Shared.Network;

/// <summary>
/// Stored under the "network" configuration key.
/// </summary>
[ConfigKey("network")]
public sealed record NetworkConfig : IConfigPart<BridaVanConfig>
{
}

/// <summary>
/// The "mode" property picks the variant: system, manual or direct. Proxy environment variables, in
/// either case, select the system variant.
/// </summary>
[ConfigKey("proxy", Default = typeof(SystemProxy))]
[Description("How this machine reaches the network: system, manual or direct.")]
[Scopes(PersistenceScope.Global, PersistenceScope.User, Default = PersistenceScope.User)]
[VariantFromEnv("system", "HTTPS_PROXY", "HTTP_PROXY", "ALL_PROXY", "NO_PROXY",
	"https_proxy", "http_proxy", "all_proxy", "no_proxy")]
[JsonPolymorphic(TypeDiscriminatorPropertyName = "mode")]
[AppliesAfterRestart]
public abstract record ProxyConfig : IConfigPart<NetworkConfig>
{
	/// <summary>
	/// Only ManualProxy overrides this, so two SystemProxy values never differ by host.
	/// </summary>
	protected virtual string? Host => null;

	/// <summary>Where it replaces a previously chosen proxy of another kind or host, forgetting the
	/// account's password.</summary>
	public IBridaVanConfig AfterChangeFrom(IBridaVanConfig previous, DateTimeOffset now)
	{
		if (previous is not ProxyConfig before)
		{
			return this;
		}

		bool movedAway = GetType() != before.GetType() ||
			!string.Equals(Host, before.Host, StringComparison.OrdinalIgnoreCase);
		return movedAway ? MovedFrom(before) : this;
	}

	protected virtual ProxyConfig MovedFrom(ProxyConfig before)
	{
		return this;
	}

	public abstract ProxySettings ToSettings();

	/// <summary>
	/// Builds the typed configuration from flat settings; unusable input falls back rather than
	/// failing.
	/// </summary>
	public static ProxyConfig From(ProxySettings settings)
	{
		ProxyConfig proxy = settings.Mode switch
		{
			ProxyMode.Manual when settings.Address is { } address && !string.IsNullOrWhiteSpace(address)
				=> new ManualProxy
				{
					Address = address,
					Bypass = string.IsNullOrWhiteSpace(settings.BypassList) ? null : settings.BypassList.Trim(),
					Auth = AuthOf(settings),
				},
			ProxyMode.Direct => new DirectProxy(),
			// a manual mode without an address has nowhere to connect, so it stays on the machine
			_ => new SystemProxy { Auth = AuthOf(settings) },
		};
		return proxy;
	}

	/// <summary>
	/// Credentials without a username cannot log in, so they fall back to AutoAuth; an empty
	/// password is stored as null.
	/// </summary>
	private static ProxyAuth AuthOf(ProxySettings settings)
	{
		return settings.AuthMode switch
		{
			ProxyAuthMode.None => new NoAuth(),
			ProxyAuthMode.WindowsIntegrated => new WindowsAuth(),
			ProxyAuthMode.Credentials when !string.IsNullOrWhiteSpace(settings.Username) =>
				new CredentialsAuth
				{
					Username = settings.Username.Trim(),
					Password = string.IsNullOrEmpty(settings.Password) ? null : settings.Password,
				},
			_ => new AutoAuth(),
		};
	}
}

public abstract record ProxyServerConfig : ProxyConfig
{
	public ProxyAuth Auth { get; init; } = new AutoAuth();

	protected override ProxyConfig MovedFrom(ProxyConfig before)
	{
		// The password is dropped only when it is the same one carried over from the previous
		// proxy, so a password typed afresh for the new proxy survives.
		bool forgets = Auth is CredentialsAuth { Password: not null } o &&
			before is ProxyServerConfig { Auth: CredentialsAuth p } && o.Password == p.Password;
		return forgets ? this with { Auth = ((CredentialsAuth)Auth) with { Password = null } } : this;
	}

	protected ProxySettings WithAuth(ProxySettings settings)
	{
		// Copies the settings so the caller's object is left unchanged.
		ProxySettings withAuth = settings with { };
		ProxyAuthMode mode = Auth switch
		{
			NoAuth => ProxyAuthMode.None,
			WindowsAuth => ProxyAuthMode.WindowsIntegrated,
			CredentialsAuth => ProxyAuthMode.Credentials,
			_ => ProxyAuthMode.Auto,
		};
		// Username and password are cleared whenever the auth is not credentials, so stale values
		// are never passed on.
		return withAuth with { AuthMode = mode, Username = (Auth as CredentialsAuth)?.Username, Password = (Auth as CredentialsAuth)?.Password };
	}
}

[ConfigVariant("system")]
public sealed record SystemProxy : ProxyServerConfig
{
	public override ProxySettings ToSettings()
	{
		// Default ProxySettings are taken as the system mode here.
		return WithAuth(new ProxySettings());
	}
}

[ConfigVariant("manual")]
public sealed record ManualProxy : ProxyServerConfig
{
	public override ProxySettings ToSettings()
	{
		return WithAuth(new ProxySettings { Mode = ProxyMode.Manual, Address = Address, BypassList = Bypass });
	}

	[Description("The manual proxy, such as http://proxy:3128.")]
	[Url(ErrorMessage = "must be a URL such as https://host:443")]
	public required string Address
	{
		get;
		init => field = WithScheme(value.Trim().TrimEnd('/'));
	}

	[Description("Hosts that skip the manual proxy, such as *.corp.example; 10.0.0.*.")]
	public string? Bypass { get; init; }

	protected override string? Host => Address;

	/// <summary>An address without a scheme is treated as HTTP.</summary>
	private static string WithScheme(string address)
	{
		return address.Length is not 0 && !address.Contains("://", StringComparison.Ordinal)
			? $"http://{address}"
			: address;
	}
}

[ConfigVariant("direct")]
public sealed record DirectProxy : ProxyConfig
{
	public override ProxySettings ToSettings()
	{
		// Direct never carries proxy authentication, whatever the previous choice.
		return new ProxySettings { Mode = ProxyMode.Direct, AuthMode = ProxyAuthMode.None };
	}
}

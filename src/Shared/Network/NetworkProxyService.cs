using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;

namespace BridaVan.Shared.Network;

/// <summary>
/// Owns the persisted proxy choice and applies it process-wide, both to HttpClient.DefaultProxy and
/// to the child-process environment.
/// </summary>
public sealed class NetworkProxyService
{
    /// <summary>The system proxy, captured before any setting replaces
    /// <see cref="HttpClient.DefaultProxy"/>.</summary>
    private static readonly IWebProxy SystemProxy = HttpClient.DefaultProxy;

    private readonly UserConfigSection<ProxyConfig> _section;

    public ProxySettings Current { get; private set; } = new();

    /// <summary>Raised after a save is applied, so that holders of client handlers built
    /// with the old proxy can rebuild them.</summary>
    public event Action? Changed;

    public NetworkProxyService(IConfigService config)
        => _section = new UserConfigSection<ProxyConfig>(config);

    public async Task InitializeAsync()
    {
        // An unreadable record falls back to default settings, so start-up still applies a proxy.
        try
        {
            Current = (await _section.ReadAsync()).ToSettings();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Current = new ProxySettings();
        }

        Apply(Current);
    }

    /// <param name="original">The settings the editor started from; null when
    /// <paramref name="settings"/> was built from <see cref="Current"/> just now.</param>
    public async Task SaveAsync(ProxySettings settings, ProxySettings? original = null)
    {
        // Merge against the persisted record; see Merge for why.
        original ??= Current;
        var saved = await _section.ChangeAsync(
            (fresh) => ProxyConfig.From(Merge(
                fresh.ToSettings(),
                original,
                settings)));

        // Current is taken from what was stored, not from the argument, so it keeps fields that
        // another save changed.
        Current = saved.ToSettings();
        Apply(Current);
        // Raised only after Apply, so listeners that rebuild handlers see the new DefaultProxy.
        Changed?.Invoke();
    }

    /// <summary>
    /// Applies a field only when the editor actually changed it.
    ///
    /// <para>Each edit starts from its own snapshot, so adopting the whole snapshot would
    /// revert fields that another save changed in the meantime.</para>
    /// </summary>
    internal static ProxySettings Merge(ProxySettings fresh, ProxySettings original, ProxySettings edited)
        => fresh with
        {
            Mode = edited.Mode != original.Mode ? edited.Mode : fresh.Mode,
            Address = edited.Address != original.Address ? edited.Address : fresh.Address,
            BypassList = edited.BypassList != original.BypassList ? edited.BypassList : fresh.BypassList,
            AuthMode = edited.AuthMode != original.AuthMode ? edited.AuthMode : fresh.AuthMode,
            Username = edited.Username != original.Username ? edited.Username : fresh.Username,
            Password = edited.Password != original.Password ? edited.Password : fresh.Password,
        };

    /// <summary>What the application sees as the proxy for <paramref name="destination"/>,
    /// or null when it goes direct.</summary>
    public static Uri? ResolveProxyFor(Uri destination) => ResolveProxyFor(HttpClient.DefaultProxy, destination);

    public static Uri? ResolveProxyFor(IWebProxy proxy, Uri destination)
    {
        try
        {
            // Bypass is checked first, so a bypassed host is direct whatever GetProxy would
            // return.
            if (proxy.IsBypassed(destination))
                return null;

            var address = proxy.GetProxy(destination);
            // A proxy may return the destination itself to mean direct; that counts as no proxy.
            return address is null || address == destination ? null : address;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // A proxy that throws while resolving is reported as direct.
            return null;
        }
    }

    private static void Apply(ProxySettings settings)
    {
        // Always built from the proxy captured at start-up, never from the current DefaultProxy,
        // so system mode returns to the machine's proxy after a Manual or Direct setting.
        HttpClient.DefaultProxy = BuildProxy(settings, SystemProxy);

        // Child processes take the proxy from their environment.
        ChildProcessProxy.Export(HttpClient.DefaultProxy, settings);
    }

    internal static IWebProxy BuildProxy(ProxySettings settings, IWebProxy systemProxy)
    {
        switch (settings.Mode)
        {
            case ProxyMode.Direct:
                return new WebProxy();
            // Manual mode with a blank address falls through to the system proxy.
            case ProxyMode.Manual when !string.IsNullOrWhiteSpace(settings.Address):
                return new WebProxy(BuildProxyUri(settings.Address))
                {
                    BypassProxyOnLocal = true,
                    BypassList = BuildBypassRegexes(settings.BypassList),
                    Credentials = BuildCredentials(settings),
                };
        }

        // Set on the shared system proxy instance on every apply, so a change of auth mode
        // replaces the credentials or clears them to null.
        systemProxy.Credentials = BuildCredentials(settings);
        return systemProxy;
    }

    internal static ICredentials? BuildCredentials(ProxySettings settings)
    {
        switch (settings.AuthMode)
        {
            case ProxyAuthMode.WindowsIntegrated:
            case ProxyAuthMode.Auto:
                return CredentialCache.DefaultCredentials;
            case ProxyAuthMode.Credentials:
                if (!string.IsNullOrEmpty(settings.Username))
                {
                    var username = settings.Username;
                    var domainSeparator = username.IndexOf('\\');
                    return domainSeparator > 0
                        ? new NetworkCredential(username[(domainSeparator + 1)..], settings.Password, username[..domainSeparator])
                        : new NetworkCredential(username, settings.Password);
                }
                // Credentials mode without a user name yields no credentials.
                break;
        }

        return null;
    }

    /// <summary>
    /// Each entry becomes an anchored regex over scheme, host and optional port, with '*' matching
    /// any run of characters. "*.corp" becomes ^[a-z]+://.*\.corp(:\d+)?$. The loopback hosts are
    /// always added.
    /// </summary>
    internal static string[] BuildBypassRegexes(string? bypassList) =>
        (bypassList ?? string.Empty)
            .Split([';', ',', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Concat(new[] { "localhost", "127.0.0.1", "[::1]" })
            .Select(entry => "^[a-z]+://" + System.Text.RegularExpressions.Regex.Escape(entry).Replace(@"\*", ".*") + "(:\\d+)?$")
            .ToArray();

    private static Uri BuildProxyUri(string address) =>
        new(address.Contains("://", StringComparison.Ordinal) ? address : "http://" + address);
}

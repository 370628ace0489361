using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BridaVan.Shared.Network;

/// <summary>
/// Carries our proxy configuration to the child processes the IDE spawns, through the
/// standard proxy environment variables of this process.
///
/// <para>Outside Windows the lower-case names are set as well.</para>
/// </summary>
public static class ChildProcessProxy
{
    internal const string HttpsProxy = "HTTPS_PROXY";
    internal const string HttpProxy = "HTTP_PROXY";
    internal const string NoProxy = "NO_PROXY";

    /// <summary>
    /// The host whose resolved proxy decides what the child processes are given.
    /// </summary>
    public static readonly Uri ReferenceHost = new("https://cdn.playwright.dev");

    /// <summary>
    /// Always appended to NO_PROXY, so children reach local services directly whatever the bypass
    /// list holds.
    /// </summary>
    private static readonly string[] Loopback = ["localhost", "127.0.0.1", "::1"];

    /// <summary>"Direct" clears both proxy names and sets <c>NO_PROXY=*</c>, so a runtime
    /// that honours only one of the names still goes direct.</summary>
    private static readonly IReadOnlyDictionary<string, string?> NoProxyAnywhere =
        new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            [HttpsProxy] = null,
            [HttpProxy] = null,
            [NoProxy] = "*",
        };

    /// <summary>Captured before this process overwrites anything: "no proxy" then means the
    /// machine's own configuration, not an empty state the child would inherit.</summary>
    private static readonly IReadOnlyDictionary<string, string?> Original = Read();

    /// <summary>
    /// Setting a variable to null removes it, so Direct unsets both proxy names for this process
    /// and the children it starts afterwards.
    /// </summary>
    public static void Export(IWebProxy proxy, ProxySettings settings)
    {
        foreach (var (name, value) in VariablesFor(proxy, settings, Original))
        {
            Environment.SetEnvironmentVariable(name, value);

            // Outside Windows the lower-case names are separate variables.
            if (!OperatingSystem.IsWindows())
                Environment.SetEnvironmentVariable(name.ToLowerInvariant(), value);
        }
    }

    /// <summary>
    /// Pure: the environment to fall back to is passed in, so the result depends only on
    /// the arguments.
    /// </summary>
    internal static IReadOnlyDictionary<string, string?> VariablesFor(
        IWebProxy proxy, ProxySettings settings, IReadOnlyDictionary<string, string?> original)
    {
        // Checked before resolving, so Direct always yields the fixed set with NO_PROXY=*,
        // whatever the proxy object reports.
        if (settings.Mode == ProxyMode.Direct)
            return NoProxyAnywhere;

        // One address stands for every destination a child contacts. Per-host differences reach
        // the child only through NO_PROXY.
        var address = NetworkProxyService.ResolveProxyFor(proxy, ReferenceHost);
        // No proxy for the reference host (bypassed, direct or resolution failed): the values
        // captured at start-up are restored, undoing any earlier export.
        if (address is null)
            return original;

        var proxyUrl = WithCredentials(address, settings);

        // Both names, always: consumers disagree about which one they honour.
        return new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            [HttpsProxy] = proxyUrl,
            [HttpProxy] = proxyUrl,
            [NoProxy] = string.Join(',', BypassEntries(settings)
                .Concat(Loopback).Distinct(StringComparer.OrdinalIgnoreCase)),
        };
    }

    /// <summary>
    /// Credentials are added only in Credentials mode with a non-empty user name. They are
    /// percent-escaped so ':' or '@' cannot split the userinfo; user "a@b" becomes "a%40b". A
    /// missing password becomes empty. Any path or query of the address is dropped.
    /// </summary>
    private static string WithCredentials(Uri address, ProxySettings settings)
    {
        var builder = new UriBuilder(address);
        if (settings.AuthMode == ProxyAuthMode.Credentials && !string.IsNullOrEmpty(settings.Username))
        {
            builder.UserName = Uri.EscapeDataString(settings.Username);
            builder.Password = Uri.EscapeDataString(settings.Password ?? string.Empty);
        }

        // Scheme included: a URL without one is invalid in some consumers.
        return builder.Uri.GetComponents(
            UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port,
            UriFormat.UriEscaped);
    }

    /// <summary>The manual bypass entries in NO_PROXY form: a leading "*." becomes ".".</summary>
    private static IEnumerable<string> BypassEntries(ProxySettings settings) =>
        settings.Mode == ProxyMode.Manual
            ? (settings.BypassList ?? string.Empty)
                .Split([';', ',', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(static entry => entry.StartsWith("*.", StringComparison.Ordinal)
                    ? entry[1..]
                    : entry)
            : [];

    /// <summary>
    /// Only the upper-case names are read, even where the lower-case ones are separate variables.
    /// </summary>
    private static Dictionary<string, string?> Read() => new(StringComparer.Ordinal)
    {
        [HttpsProxy] = Environment.GetEnvironmentVariable(HttpsProxy),
        [HttpProxy] = Environment.GetEnvironmentVariable(HttpProxy),
        [NoProxy] = Environment.GetEnvironmentVariable(NoProxy),
    };
}

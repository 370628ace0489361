using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Models;

/// <summary>
///     Supplies authentication headers for a VLM request at send time. Use this instead of
///     a fixed API key when cloud credentials are short-lived.
/// </summary>
public interface IVlmAuthenticationProvider
{
    /// <summary>
    ///     Full authentication headers to set on the outgoing request — e.g.
    ///     <c>Authorization: Bearer ...</c> and/or <c>x-api-key</c> for an Anthropic-compatible endpoint.
    /// </summary>
    ValueTask<IReadOnlyDictionary<string, string>> GetHeadersAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    ///     Notified when the endpoint rejects a request due to authentication (401). Clear any
    ///     cached credentials here so the next <see cref="GetHeadersAsync"/> fetches a fresh
    ///     token. The default is a no‑op.
    /// </summary>
    ValueTask InvalidateAsync(CancellationToken cancellationToken = default)
        => ValueTask.CompletedTask;

    /// <summary>Wraps a delegate.</summary>
    public static IVlmAuthenticationProvider FromDelegate(
        System.Func<CancellationToken, ValueTask<IReadOnlyDictionary<string, string>>> resolve)
        => new DelegateAuthenticationProvider(resolve);

    /// <summary>
    ///     Convenience for the common case: bearer token only → <c>Authorization: Bearer &lt;token&gt;</c>.
    /// </summary>
    public static IVlmAuthenticationProvider Bearer(
        System.Func<CancellationToken, ValueTask<string>> token)
        => new DelegateAuthenticationProvider(
            async ct =>
            {
                // The token delegate runs on every header request with no caching, so refresh and
                // expiry stay with the caller. ConfigureAwait(false) avoids resuming on the
                // caller's context.
                var t = await token(ct).ConfigureAwait(false);
                // A new dictionary is built on every call and holds only the Authorization header,
                // with the token inserted unchanged.
                return new Dictionary<string, string> { ["Authorization"] = $"Bearer {t}" };
            });
}

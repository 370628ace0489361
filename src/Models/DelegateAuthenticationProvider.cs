using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Models;

/// <summary>
/// InvalidateAsync keeps the interface's no-op default, so 401 notifications have no effect on a
/// delegate-backed provider.
/// </summary>
internal sealed class DelegateAuthenticationProvider : IVlmAuthenticationProvider
{
    private readonly System.Func<CancellationToken, ValueTask<IReadOnlyDictionary<string, string>>> _resolve;

    public DelegateAuthenticationProvider(
        System.Func<CancellationToken, ValueTask<IReadOnlyDictionary<string, string>>> resolve)
        => _resolve = resolve;

    /// <summary>
    /// The delegate runs on every call and receives the caller's cancellation token.
    /// </summary>
    public ValueTask<IReadOnlyDictionary<string, string>> GetHeadersAsync(
        CancellationToken cancellationToken = default)
        => _resolve(cancellationToken);
}

namespace BridaVan.Models;

public interface IVlmAuthenticationProvider
{
    ValueTask<IReadOnlyDictionary<string, string>> GetHeadersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// No-op by default. Providers that cache credentials can override it to drop them.
    /// </summary>
    ValueTask InvalidateAsync(CancellationToken cancellationToken = default) => default;

    static IVlmAuthenticationProvider FromDelegate(
        Func<CancellationToken, ValueTask<IReadOnlyDictionary<string, string>>> resolve)
        => new DelegateAuthenticationProvider(resolve);

    static IVlmAuthenticationProvider Bearer(
        Func<CancellationToken, ValueTask<string>> token)
        => new DelegateAuthenticationProvider(async ct =>
        {
            var value = await token(ct).ConfigureAwait(false);
            return new Dictionary<string, string> { ["Authorization"] = "Bearer " + value };
        });
}

/// <summary>
/// Does not override InvalidateAsync, so invalidation does nothing here.
/// </summary>
internal sealed class DelegateAuthenticationProvider : IVlmAuthenticationProvider
{
    private readonly Func<CancellationToken, ValueTask<IReadOnlyDictionary<string, string>>> _resolve;

    public DelegateAuthenticationProvider(
        Func<CancellationToken, ValueTask<IReadOnlyDictionary<string, string>>> resolve)
        => _resolve = resolve;

    public ValueTask<IReadOnlyDictionary<string, string>> GetHeadersAsync(
        CancellationToken cancellationToken = default)
        => _resolve(cancellationToken);
}

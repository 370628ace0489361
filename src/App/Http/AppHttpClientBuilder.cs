using System.Net.Http.Headers;
using BridaVan.App;

namespace BridaVan.App.Http;

/// <summary>
/// A superfície de fábrica de <see cref="HttpClient"/> do SDK: entrega clients com o
/// User-Agent do produto e, quando definidos, handler, timeout e endereço base.
/// </summary>
public sealed class AppHttpClientBuilder
{
    private HttpMessageHandler? _handler;
    private TimeSpan? _timeout;
    private Uri? _baseAddress;
    /// <summary>
    /// True by default, so a client built from a supplied handler disposes that handler along with
    /// itself.
    /// </summary>
    private bool _disposeHandler = true;
    /// <summary>
    /// Defaults to the product User-Agent; WithUserAgent replaces it rather than adding to it.
    /// </summary>
    private ProductInfoHeaderValue _userAgent = AppVersion.UserAgent;

    internal AppHttpClientBuilder()
    {
    }

    public AppHttpClientBuilder WithHandler(HttpMessageHandler handler, bool disposeHandler = true)
    {
        _handler = handler;
        _disposeHandler = disposeHandler;
        return this;
    }

    public AppHttpClientBuilder WithTimeout(TimeSpan timeout)
    {
        _timeout = timeout;
        return this;
    }

    public AppHttpClientBuilder WithBaseAddress(Uri baseAddress)
    {
        _baseAddress = baseAddress;
        return this;
    }

    public AppHttpClientBuilder WithUserAgent(ProductInfoHeaderValue userAgent)
    {
        _userAgent = userAgent;
        return this;
    }

    public HttpClient Build()
    {
        // Without a handler, the client owns its own default handler.
        var client = _handler is null ? new HttpClient() : new HttpClient(_handler, _disposeHandler);
        ApplyTo(client);
        return client;
    }

    /// <summary>
    /// Aplica os mesmos padrões a um <see cref="HttpClient"/> <b>pré-existente</b>: o
    /// User-Agent é substituído, e timeout e endereço base só quando definidos.
    /// </summary>
    public void ApplyTo(HttpClient client)
    {
        ArgumentNullException.ThrowIfNull(client);

        // Clearing first means a client configured twice ends up with one product value, not
        // duplicates.
        client.DefaultRequestHeaders.UserAgent.Clear();
        client.DefaultRequestHeaders.UserAgent.Add(_userAgent);

        // Unset timeout and base address leave the client's existing values untouched, so ApplyTo
        // never resets them.
        if (_timeout is { } timeout) client.Timeout = timeout;
        if (_baseAddress is { } baseAddress) client.BaseAddress = baseAddress;
    }
}

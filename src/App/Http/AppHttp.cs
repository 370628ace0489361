namespace BridaVan.App.Http;

/// <summary>
/// Ponto de entrada da fábrica de <see cref="HttpClient"/> do SDK.
/// </summary>
public static class AppHttp
{
    /// <summary>
    /// Each call returns a fresh builder, so settings never leak between callers.
    /// </summary>
    public static AppHttpClientBuilder Client()
    {
        return new AppHttpClientBuilder();
    }
}

namespace BridaVan.DeviceManagement.Provisioning.Idp;

public sealed partial class IdpApiClient
{
    /// <summary>
    /// A client whose endpoint is looked up for every request (it can be set while the app
    /// runs); a request without one fails with an <see cref="IdpApiException"/>.
    /// </summary>
    public IdpApiClient(HttpClient http, Func<CancellationToken, Task<string?>> resolveEndpoint)
        : this(new HttpClient(new EndpointHandler(http, resolveEndpoint)) { BaseAddress = EndpointHandler.Placeholder, Timeout = Timeout.InfiniteTimeSpan })
    {
    }

    /// <summary>Sends each request to the resolved endpoint, through the given client (and its handlers).</summary>
    private sealed class EndpointHandler(HttpClient http, Func<CancellationToken, Task<string?>> resolveEndpoint) : HttpMessageHandler
    {
        internal static readonly Uri Placeholder = new("http://idp.endpoint/");

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var endpoint = await resolveEndpoint(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new IdpApiException("No IDP endpoint is configured. Set idp.endpoint in Settings → IDP.");
            var relative = Placeholder.MakeRelativeUri(request.RequestUri!).ToString();
            request.RequestUri = new Uri(new Uri(endpoint.TrimEnd('/') + "/"), relative);
            return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }
    }
}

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
            // A request sent once cannot be sent again through another client: forward a copy.
            var forward = new HttpRequestMessage(request.Method, new Uri(new Uri(endpoint.TrimEnd('/') + "/"), relative)) { Content = request.Content, Version = request.Version };
            foreach (var header in request.Headers) forward.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return await http.SendAsync(forward, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }
    }
}

// Attaches the IDP X-API-KEY unless one is already present per request. The production key comes
// from vault (server-side only — anyone holding it can create VMs), supplied by an
// IIdpCredentials implementation.

using BridaVan.Devices.Materialization.Idp;

namespace BridaVan.DeviceManagement.Provisioning.Idp;

/// <summary>Outgoing-request handler adding the IDP API key when the request did not set one.</summary>
public sealed class IdpAuthHandler : DelegatingHandler
{
    private const string Header = "X-API-KEY";
    private readonly IIdpCredentials credentials;

    public IdpAuthHandler(IIdpCredentials credentials)
    {
        this.credentials = credentials;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A key set on the request itself wins; credentials are fetched only when the header is
        // absent.
        if (!request.Headers.Contains(Header))
        {
            var key = await credentials.GetApiKeyAsync(ct);
            // With an empty key the request goes out without the header.
            if (!string.IsNullOrEmpty(key))
            {
                request.Headers.Add(Header, key);
            }
        }
        return await base.SendAsync(request, ct);
    }
}

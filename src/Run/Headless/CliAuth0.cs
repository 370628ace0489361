using System.Net;
using System.Net.Http;

using BridaVan.AppData.Auth;

using IdentityModel.Client;

namespace BridaVan.Run.Headless;

/// <summary>The Auth0 endpoints the CLI talks to: device authorization, the device and refresh token
/// grants, and revocation. Each call uses its own <see cref="HttpClient"/>; the handler is disposed with
/// it unless one was handed in. The delay and the clock can be replaced.</summary>
internal sealed class CliAuth0
{
    internal static readonly TimeSpan SlowDownStep = TimeSpan.FromSeconds(5);
    public const string Scopes = "openid profile email offline_access";
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(5);

    private readonly string _authority;
    private readonly string _clientId;
    private readonly HttpMessageHandler? _handler;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeProvider _clock;

    public CliAuth0(
        string authority,
        string clientId,
        HttpMessageHandler? handler = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeProvider? clock = null)
    {
        _clientId = clientId;
        _handler = handler;
        _authority = authority.TrimEnd('/');
        _delay = delay ?? Task.Delay;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Start the device flow. Null with an error when Auth0 refuses or sends no device code.</summary>
    public async Task<(CliDeviceCode? Code, string? Failure)> StartDeviceAsync(string audience, CancellationToken cancellationToken)
    {
        using HttpClient http = Http();
        DeviceAuthorizationRequest request = new()
        {
            Address = $"{_authority}/oauth/device/code",
            ClientId = _clientId,
            ClientCredentialStyle = ClientCredentialStyle.PostBody,
            Scope = Scopes,
        };
        // The audience has no typed property on the request, so it goes in as an extra form
        // parameter.
        request.Parameters.Add("audience", audience);
        DeviceAuthorizationResponse response = await http
            .RequestDeviceAuthorizationAsync(request, cancellationToken)
            .ConfigureAwait(false);
        if (response.IsError || response.DeviceCode is null || response.UserCode is null
            || response.VerificationUri is null)
        {
            return (null, response.ErrorDescription ?? Auth0Tokens.ErrorOf(response) ?? "Auth0 sent no device code");
        }

        return (
            new CliDeviceCode(
                response.DeviceCode,
                response.UserCode,
                response.VerificationUri,
                response.VerificationUriComplete,
                response.Interval > 0
                    ? TimeSpan.FromSeconds(response.Interval)
                    : DefaultInterval),
            null);
    }

    /// <summary>Poll until the user decides. <c>authorization_pending</c> keeps the flow going;
    /// <c>slow_down</c> adds five seconds to the interval. Everything else is the outcome for the user.</summary>
    public async Task<CliAuth0Outcome> PollDeviceAsync(CliDeviceCode code, CancellationToken cancellationToken)
    {
        using HttpClient http = Http();
        TimeSpan interval = code.Interval;
        while (true)
        {
            // The wait comes before each request, so the first poll happens one full interval
            // after the flow starts.
            await _delay(interval, cancellationToken).ConfigureAwait(false);
            TokenResponse response = await http.RequestDeviceTokenAsync(
                new DeviceTokenRequest
                {
                    Address = $"{_authority}/oauth/token",
                    ClientId = _clientId,
                    ClientCredentialStyle = ClientCredentialStyle.PostBody,
                    DeviceCode = code.DeviceCode,
                },
                cancellationToken).ConfigureAwait(false);
            string? error = Auth0Tokens.ErrorOf(response);
            switch (error)
            {
                case "authorization_pending":
                    continue;
                case "slow_down":
                    // The increase is kept for the rest of the flow: from 5 s, two slow_down
                    // replies leave the interval at 15 s.
                    interval += SlowDownStep;
                    continue;
                default:
                    // Any other reply ends polling, whether it carries tokens, a refusal such as a
                    // denied or expired code, or an unreachable server.
                    return Outcome(response);
            }
        }
    }

    /// <summary>Trade a refresh token for a new access token. Rotation gives a new refresh token;
    /// without rotation the old one stands.</summary>
    public async Task<CliAuth0Outcome> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        using HttpClient http = Http();
        TokenResponse response = await http.RequestRefreshTokenAsync(
            new RefreshTokenRequest
            {
                Address = $"{_authority}/oauth/token",
                ClientId = _clientId,
                ClientCredentialStyle = ClientCredentialStyle.PostBody,
                RefreshToken = refreshToken,
            },
            cancellationToken).ConfigureAwait(false);
        // Outages throw rather than become an outcome, so a caller can tell a network or server
        // failure from a refused refresh token. Only refresh does this; a device poll reports them
        // as its outcome.
        ThrowIfTransient(response);
        return Outcome(response, keptRefreshToken: refreshToken);
    }

    /// <summary>RFC 7009 revocation of the refresh token. Returns the refusal, or null when it was done.</summary>
    public async Task<string?> RevokeAsync(string refreshToken, CancellationToken cancellationToken)
    {
        try
        {
            using HttpClient http = Http();
            TokenRevocationResponse response = await http.RevokeTokenAsync(
                new TokenRevocationRequest
                {
                    Address = $"{_authority}/oauth/revoke",
                    ClientId = _clientId,
                    ClientCredentialStyle = ClientCredentialStyle.PostBody,
                    Token = refreshToken,
                    TokenTypeHint = "refresh_token",
                },
                cancellationToken).ConfigureAwait(false);
            // When a refusal carries no error code, the HTTP status stands in for it.
            return (response.IsError ? response.Error ?? $"HTTP {(int)response.HttpStatusCode}" : null);
        }
        catch (HttpRequestException exception)
        {
            // Only HttpRequestException becomes a returned failure; cancellation and other
            // exceptions still propagate.
            return exception.Message;
        }
    }

    private static void ThrowIfTransient(ProtocolResponse response)
    {
        if (!Auth0Tokens.IsOutage(response))
        {
            return;
        }
        throw response.ErrorType == ResponseErrorType.Exception
            ? new HttpRequestException("Auth0 could not be reached: " + response.Error, response.Exception)
            : new HttpRequestException($"Auth0 answered {(int)response.HttpStatusCode}", null, response.HttpStatusCode);
    }

    private CliAuth0Outcome Outcome(TokenResponse response, string? keptRefreshToken = null)
    {
        if (response.IsError || response.AccessToken is null)
        {
            return new(null, Auth0Tokens.ErrorOf(response) ?? "no_access_token", response.ErrorDescription);
        }
        // Without rotation Auth0 omits the refresh token and the one sent is kept. Device polling
        // passes none, so a device login without offline_access fails here.
        string? refreshToken = response.RefreshToken ?? keptRefreshToken;
        if (refreshToken is null)
        {
            return new(null, "no_refresh_token", "Auth0 sent no refresh token (offline_access)");
        }
        return new(
            new CliTokens(
                response.AccessToken,
                refreshToken,
                _clock.GetUtcNow().AddSeconds(response.ExpiresIn),
                Auth0Tokens.IdTokenUser(response.IdentityToken)),
            null);
    }

    /// <summary>
    /// A handler handed in is shared across calls, so the client must not dispose it; a handler
    /// created here belongs to this one client and is disposed with it.
    /// </summary>
    private HttpClient Http() => new(_handler ?? new HttpClientHandler(), disposeHandler: _handler is null);
}

using System.Text.Json;
using BridaVan.AppData.Settings;
using BridaVan.Models;
using BridaVan.Shared.Storage;

namespace BridaVan.Run.Headless;

/// <summary>A CLI login the BridaVan account backs, and the one the CLI runs with.</summary>
/// <remarks>
/// <paramref name="Authority"/> and <paramref name="ClientId"/> make the login self-contained: Auth0 is asked for
/// new tokens -- a renewal, another workspace -- without the host that performed it.
/// </remarks>
internal sealed record CliLogin(
    string  Authority,
    string  ClientId,
    string  RefreshToken,
    string  AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    string? Email,
    bool    BridaVanEmployee,
    Guid    WorkspaceId,
    string? WorkspaceName,
    DateTimeOffset? SignInEndsAt = null,
    string? UserId = null);

/// <summary>
/// Reads and writes the CLI's sign-in, kept in the secure store under <see cref="Key"/>.
/// </summary>
internal sealed class CliLoginStore
{
    /// <summary>The store's key.</summary>
    public const string Key = "cli_login";

    private readonly SettingsLock? settingsLock;
    private readonly VersionedStore<CliLogin> _store;

    public CliLoginStore(ISecureStorage storage, SettingsLock? settingsLock = null)
    {
        this.settingsLock = settingsLock;
        _store = new VersionedStore<CliLogin>(
            storage, Key, 2,
            login => JsonSerializer.Serialize(login),
            (json, version) => version switch
            {
                1 => null,
                2 => JsonSerializer.Deserialize<CliLogin>(json),
                _ => null,
            });
    }

    /// <summary>Stores the sign-in that now holds, replacing whatever is there.</summary>
    public Task SaveAsync(CliLogin login) => _store.SaveAsync(login);

    public Task<CliLogin?> LoadAsync() => _store.LoadAsync();

    /// <summary>
    /// Stores a sign-in that replaces whatever is there, and hands back what was there.
    /// </summary>
    public async Task<CliLogin?> ReplaceAsync(CliLogin login, CancellationToken cancellationToken = default)
    {
        CliLogin? previous = null;
        await UpdateAsync(current =>
        {
            previous = current;
            return login;
        }, cancellationToken).ConfigureAwait(false);
        return previous;
    }

    public Task RemoveAsync(CancellationToken cancellationToken = default) =>
        UpdateAsync(_ => null, cancellationToken);

    /// <summary>
    /// What goes, observed before it goes, and the observation allowed to say no.
    /// </summary>
    public async Task<CliLogin?> RemoveAsync(
        Func<CliLogin, Task> beforeRemove, CancellationToken cancellationToken = default)
    {
        // The same lock key as UpdateAsync, so a removal cannot interleave with a concurrent
        // update or renewal write-back.
        IDisposable? held = settingsLock == null
                                ? null
                                : await settingsLock.AcquireAsync(Key, cancellationToken).ConfigureAwait(false);
        try
        {
            CliLogin? current = await _store.LoadAsync().ConfigureAwait(false);
            if (current == null)
                return null;

            // The login is removed only after beforeRemove completes; if it throws, the login
            // stays stored and the lock is still released.
            await beforeRemove(current).ConfigureAwait(false);

            await _store.RemoveAsync().ConfigureAwait(false);
            return current;
        }
        finally
        {
            held?.Dispose();
        }
    }

    /// <summary>Applies a change to the stored account. A <c>null</c> answer deletes it.</summary>
    public async Task UpdateAsync(Func<CliLogin?, CliLogin?> change, CancellationToken cancellationToken = default)
    {
        IDisposable? held = settingsLock == null
                                ? null
                                : await settingsLock.AcquireAsync(Key, cancellationToken).ConfigureAwait(false);
        try
        {
            CliLogin? current = await _store.LoadAsync().ConfigureAwait(false);
            CliLogin? next = change(current);

            // Returning the same instance means "no change" and skips the write entirely;
            // WriteBackAsync relies on this when the refresh token has moved on.
            if (ReferenceEquals(next, current))
                return;

            // A null result deletes the stored login, which is how RemoveAsync(CancellationToken)
            // is built.
            if (next == null)
                await _store.RemoveAsync().ConfigureAwait(false);
            else
                await _store.SaveAsync(next).ConfigureAwait(false);
        }
        finally
        {
            held?.Dispose();
        }
    }
}

/// <summary>Hands out the access token of a CLI login, renewing it from Auth0 when it is close to expiry.</summary>
internal sealed class CliSession
{
    /// <summary>How close to expiry an access token is renewed.</summary>
    internal static readonly TimeSpan RenewalSkew = TimeSpan.FromMinutes(5);

    private readonly CliLoginStore? store;
    private readonly TimeProvider _clock;
    private readonly CliAuth0 _auth0;
    private readonly SemaphoreSlim _renewal = new(1, 1);
    private CliLogin _login;

    public CliSession(CliLoginStore store, CliLogin login, CliAuth0? auth0 = null, TimeProvider? clock = null)
    {
        this.store = store;
        _clock = clock ?? TimeProvider.System;
        _auth0 = auth0 ?? new(login.Authority, login.ClientId, clock: clock);
        _login = login;
    }

    /// <summary>The login as last adopted -- the renewed one, once a renewal has happened.</summary>
    public CliLogin Login => _login;

    /// <summary>The authorization via Bearer token every backend request is made with.</summary>
    public IVlmAuthenticationProvider Authentication =>
        IVlmAuthenticationProvider.Bearer(ct => new ValueTask<string>(AccessTokenAsync(ct)));

    /// <summary>The access token to authorize a request with, renewed from Auth0 when it is within the skew of expiring.</summary>
    public async Task<string> AccessTokenAsync(CancellationToken cancellationToken = default)
    {
        if (!Expiring(_login))
            return _login.AccessToken;

        // Only one renewal runs at a time, so concurrent callers do not each spend the refresh
        // token.
        await _renewal.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have renewed while this one waited.
            if (!Expiring(_login))
                return _login.AccessToken;

            CliAuth0Outcome outcome = await _auth0.RefreshAsync(_login.RefreshToken, cancellationToken).ConfigureAwait(false);

            if (outcome.Tokens == null)
                throw new AuthenticationException(
                    $"The CLI's sign-in ended ({outcome.Description ?? outcome.Error}): run 'bridavan login' again.");

            // Only the access token and its expiry change; the refresh token is kept as it was,
            // and WriteBackAsync matches on it.
            _login = _login with { AccessToken = outcome.Tokens.AccessToken, AccessTokenExpiresAt = outcome.Tokens.ExpiresAt };
            await WriteBackAsync().ConfigureAwait(false);

            return _login.AccessToken;
        }
        finally
        {
            _renewal.Release();
        }
    }

    /// <summary>Whether the access token is spent or within the skew of being so.</summary>
    private bool Expiring(CliLogin login) => login.AccessTokenExpiresAt - _clock.GetUtcNow() <= RenewalSkew;

    /// <summary>Puts a renewed access token back in the store it came from, where the refresh token survived the rewrite.</summary>
    /// <remarks>
    /// Only where the refresh token is the one still there, so a renewal that lost a race with another CLI's -- and was
    /// rotated out from under -- is not written back over a login that has moved on.
    /// </remarks>
    private async Task WriteBackAsync()
    {
        if (store == null)
            return;

        CliLogin renewed = _login;
        try
        {
            await store.UpdateAsync(
                current => current?.RefreshToken == renewed.RefreshToken
                               ? current with { AccessToken = renewed.AccessToken, AccessTokenExpiresAt = renewed.AccessTokenExpiresAt }
                               : current).ConfigureAwait(false);
        }
        catch (Exception e) when (Operations.Run.Engine.Boundary.Tolerates(e))
        {
            // Remembering the new access token is an optimisation; the renewed one is used whether or not it lands.
        }
    }
}

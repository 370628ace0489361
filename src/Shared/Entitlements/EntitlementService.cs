using BridaVan.Shared.Auth;

namespace BridaVan.Shared.Entitlements;

/// <summary>
/// What entitles the app now: a signed-in hub user first, else a licence key the licence server accepts for this
/// computer's seat, else nothing. Follows the sign-in as it changes.
/// </summary>
public sealed class EntitlementService
{
    private readonly IAuthSession? _auth;
    private readonly ILicenseKeyStore _keys;
    private readonly LicenseServer _server;
    private Entitlement? _license;

    public EntitlementService(ILicenseKeyStore keys, LicenseServer server, IAuthSession? auth = null)
    {
        (_keys, _server, _auth) = (keys, server, auth);
        if (_auth is not null)
        {
            _auth.Changed += Refresh;
        }
    }

    /// <summary>The entitlement in force; null when there is none.</summary>
    public Entitlement? Current { get; private set; }

    /// <summary>Whether anything entitles the app.</summary>
    public bool IsEntitled => Current is not null;

    /// <summary>Raised when <see cref="Current"/> changes.</summary>
    public event Action? OnChange;

    /// <summary>Decides the entitlement at start: the sign-in as restored, and a stored key verified again with the licence server.</summary>
    public async Task InitializeAsync()
    {
        _license = await _keys.ReadAsync().ConfigureAwait(false) is { } key && await _server.VerifyAsync(key).ConfigureAwait(false)
            ? new LicenseEntitlement()
            : null;
        Refresh();
    }

    /// <summary>Verifies a key with the licence server and, once accepted, keeps it; false when it is refused.</summary>
    public async Task<bool> ApplyLicenseKeyAsync(string key)
    {
        var trimmed = key?.Trim();
        if (string.IsNullOrEmpty(trimmed) || !await _server.VerifyAsync(trimmed).ConfigureAwait(false))
        {
            return false;
        }

        await _keys.SaveAsync(trimmed).ConfigureAwait(false);
        _license = new LicenseEntitlement();
        Refresh();
        return true;
    }

    /// <summary>Leaves licence mode: frees this computer's seat and forgets the key.</summary>
    public async Task RemoveLicenseKeyAsync()
    {
        if (await _keys.ReadAsync().ConfigureAwait(false) is { } key)
        {
            await _server.ReleaseAsync(key).ConfigureAwait(false);
        }

        await _keys.RemoveAsync().ConfigureAwait(false);
        _license = null;
        Refresh();
    }

    /// <summary>The last four characters of the stored key, to show which key is in use; null without one.</summary>
    public async Task<string?> LicenseKeyLast4Async() =>
        await _keys.ReadAsync().ConfigureAwait(false) is { Length: > 0 } key ? key[^Math.Min(4, key.Length)..] : null;

    private void Refresh()
    {
        Entitlement? next = _auth is { IsAuthenticated: true } auth
            ? new HubEntitlement(BridaVanEmployee.Is(auth.User))
            : _license;
        if (Equals(next, Current))
        {
            return;
        }

        Current = next;
        OnChange?.Invoke();
    }
}

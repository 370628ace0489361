namespace BridaVan.Operations.Run.Engine.Totp;

/// <summary>
/// A snapshot of the authenticator setup keys.
/// </summary>
public sealed class AuthenticatorCodes : IAuthenticatorCodes
{
    private readonly IReadOnlyDictionary<string, string> _keysByName;
    private readonly Func<long> _now;

    /// <param name="setupKeysByName">Authenticator name to setup key.</param>
    /// <param name="now">The clock, as Unix seconds; injectable so the codes are testable.</param>
    public AuthenticatorCodes(IReadOnlyDictionary<string, string> setupKeysByName, Func<long>? now = null)
    {
        // The dictionary is kept as given, so whether Current matches names case-insensitively
        // depends on the comparer it was built with.
        _keysByName = setupKeysByName;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // Names is computed once; it reflects the keys at construction only.
        Names = [.. _keysByName.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// The names of the authenticators, sorted case-insensitively.
    /// </summary>
    public IReadOnlyList<string> Names { get; }

    /// <summary>
    /// The current code of the authenticator by that name — or <c>null</c> when
    /// there is no such one, so a misspelled name never becomes a code.
    /// </summary>
    public AuthenticatorCode? Current(string name)
    {
        // An unknown name returns null before the key is touched, so only known names can raise a
        // FormatException from decoding.
        if (!_keysByName.TryGetValue(name, out var setupKey))
        {
            return null;
        }

        // The clock is read once, so the code and its countdown describe the same window.
        var now = _now();
        return new AuthenticatorCode(
            TotpCodes.Generate(TotpCodes.DecodeSetupKey(setupKey), now), TotpCodes.SecondsRemaining(now));
    }
}

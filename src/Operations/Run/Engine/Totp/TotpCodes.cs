using OtpNet;

namespace BridaVan.Operations.Run.Engine.Totp;

/// <summary>
/// The time-based codes an authenticator app shows: the standard defaults —
/// six digits, thirty seconds — so a code the engine fills in is the one the
/// site's own authenticator would have produced.
/// </summary>
public static class TotpCodes
{
    public const int DefaultDigits = 6;
    public const int DefaultPeriodSeconds = 30;

    /// <summary>
    /// Eight 5-bit characters hold exactly five bytes.
    /// </summary>
    private const int CharsPerFullGroup = 8;

    /// <summary>
    /// Lengths of a final group, in characters, that no Base32 encoding produces:
    /// 5, 15 and 30 bits are not whole bytes. For these the key has a character
    /// missing or one too many — and decoding would silently drop the trailing bits,
    /// yielding a key that differs from the real one.
    /// </summary>
    private static readonly int[] ImpossibleLengths = [1, 3, 6];

    /// <summary>
    /// The code for the moment <paramref name="unixSeconds" />.
    /// </summary>
    public static string Generate(byte[] key, long unixSeconds, int digits = DefaultDigits, int periodSeconds = DefaultPeriodSeconds)
    {
        // The key bytes are used as given; the defaults match what authenticator apps use.
        var totp = new OtpNet.Totp(key, step: periodSeconds, totpSize: digits);
        return totp.ComputeTotp(DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime);
    }

    /// <summary>
    /// Seconds until the code covering <paramref name="unixSeconds" /> stops being
    /// accepted — <c>1</c> to <paramref name="periodSeconds" />, so the full
    /// window reads as a fresh code rather than an expired one.
    /// </summary>
    public static int SecondsRemaining(long unixSeconds, int periodSeconds = DefaultPeriodSeconds)
    {
        // Within a 30 s period: at second 59, 59 % 30 = 29 and 1 second remains; at second 60 the
        // remainder is 0, giving a full 30.
        return periodSeconds - (int)(unixSeconds % periodSeconds);
    }

    /// <summary>
    /// The key from the string an authenticator shows as its setup key.
    /// </summary>
    public static byte[] DecodeSetupKey(string setupKey)
    {
        // Normalized before it is classified: a value that is only padding or
        // only separators is reported as empty rather than by its length.
        var raw = setupKey ?? "";
        // Spaces, hyphens and trailing '=' padding are dropped and letters upper-cased, so "abcd
        // efgh" and "ABCDEFGH" decode alike.
        var normalized = raw.Replace(" ", "", StringComparison.Ordinal)
                .Replace("-", "", StringComparison.Ordinal)
                .TrimEnd('=')
                .ToUpperInvariant();
        // An input made only of separators or padding reaches this check as empty.
        if (normalized.Length == 0)
        {
            throw new FormatException("The key is empty.");
        }

        // For example, 9 characters leaves 1 in the last group and is rejected, while 10 leaves 2,
        // which is 10 bits, or one whole byte.
        if (ImpossibleLengths.Contains(normalized.Length % CharsPerFullGroup))
        {
            throw new FormatException(
                $"The key is {normalized.Length} characters, which is not a possible length " +
                "— a character is missing or one too many.");
        }

        try
        {
            // Base32Encoding throws ArgumentException for any character outside
            // the alphabet; callers get the FormatException they already catch.
            return Base32Encoding.ToBytes(normalized);
        }
        catch (ArgumentException ex)
        {
            // The original exception is kept as the inner exception so the bad character can still
            // be traced.
            throw new FormatException(ex.Message, ex);
        }
    }

    /// <summary>
    /// True when the key decodes to a non-empty secret.
    /// </summary>
    public static bool IsUsableSetupKey(string setupKey)
    {
        // This is checked first so that blank input returns false without the cost of an
        // exception.
        if (string.IsNullOrWhiteSpace(setupKey))
        {
            return false;
        }

        try
        {
            var decoded = DecodeSetupKey(setupKey);
            // Any key that gets past the length checks decodes to at least one byte, so this
            // guards against an empty result rather than being the main test.
            return decoded.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

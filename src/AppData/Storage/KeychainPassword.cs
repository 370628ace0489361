namespace BridaVan.AppData.Storage;

/// <summary>
/// What <c>security find-generic-password -g</c> prints on its <c>password:</c> line:
/// the password in quotes, or hex-encoded (<c>0x...</c>) when it holds anything
/// non-printable.
/// </summary>
public static class KeychainPassword
{
    private const string PasswordPrefix = "password: ";
    private const string HexPrefix = "0x";
    private const char Quote = '"';

    public static string? Parse(string output)
    {
        // Only the first "password: " line counts; no such line means null.
        string? line = output.Split('\n')
            .FirstOrDefault(l => l.StartsWith(PasswordPrefix, StringComparison.Ordinal));
        if (line is null)
        {
            return null;
        }

        // TrimEnd('\r') drops the carriage return left by a CRLF line end.
        string value = line[PasswordPrefix.Length..].TrimEnd('\r');
        string? parsed = value.StartsWith(HexPrefix, StringComparison.Ordinal)
            ? FromHex(value)
            : Unquote(value);
        // An empty password is reported as null, the same as no password.
        return string.IsNullOrEmpty(parsed) ? null : parsed;
    }

    private static string FromHex(string value)
    {
        string hex = value[HexPrefix.Length..];
        // Hex output may be followed by a space and a quoted rendering; only the part before the
        // space is decoded. Invalid hex throws FormatException.
        int space = hex.IndexOf(' ', StringComparison.Ordinal);
        return System.Text.Encoding.UTF8.GetString(
            Convert.FromHexString(space < 0 ? hex : hex[..space]));
    }

    /// <summary>
    /// Anything not wrapped in quotes yields null rather than a guess.
    /// </summary>
    private static string? Unquote(string value) =>
        value.Length >= 2 && value[0] == Quote && value[^1] == Quote
            ? value[1..^1]
            : null;
}

namespace BridaVan.Shared.Runs;

/// <summary>
/// The label a run carries for its attribution: the source, followed by the last
/// characters of the workspace id or license key when there are any.
/// </summary>
public static class LicenseLabel
{
    private const int VisibleKeyChars = 4;

    /// <summary>A hub run; the bare phrase when no workspace id is known.</summary>
    public static string Hub(string? workspaceId) => WithHint("Hub", workspaceId);

    public static string Local(string? licenseKey) => WithHint("Local", licenseKey);

    private static string WithHint(string prefix, string? secret)
    {
        var hint = Last4(secret);
        // Null or whitespace input gives the bare prefix. Local(" abcd1234 ") gives "Local
        // (1234)".
        return hint.Length == 0 ? prefix : prefix + " (" + hint + ")";
    }

    private static string Last4(string? value)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        // Values of four characters or fewer are shown whole.
        return trimmed.Length > VisibleKeyChars
            ? trimmed[^VisibleKeyChars..]
            : trimmed;
    }
}

using System.Text.RegularExpressions;

namespace BridaVan.Shared.Secrets;

/// <summary>The rules a secret name must satisfy.</summary>
public static partial class SecretNames
{
    /// <summary>Letters, digits, underscores and ASCII periods - and not a leading digit or period.</summary>
    public const string Rule =
        "Names may contain letters, digits, underscores and dots, and must not start with a digit or a dot "
        + "(a secret is referenced as ${NAME}).";

    /// <summary>
    /// Null is treated as invalid rather than throwing.
    /// </summary>
    public static bool IsValid(string? name) => name is not null && Pattern().IsMatch(name);

    /// <summary>
    /// Anchored at both ends, so the whole name must match; matching gives up after 2000 ms.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_.]*$", RegexOptions.None, 2000)]
    private static partial Regex Pattern();
}

using System.Text.RegularExpressions;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// Expands ${VAR} placeholders in a value, so a secret can be injected at run time
/// without a shell. A matching secret wins over an environment variable; an unset
/// variable expands to empty.
public static partial class EnvVarSubstitution
{
    /// <summary>
    /// A name starts with a letter or underscore and may contain dots, e.g. ${API.TOKEN}. $VAR
    /// without braces is left untouched.
    /// </summary>
    [GeneratedRegex(@"\$\{([A-Za-z_][A-Za-z0-9_.]*)\}")]
    private static partial Regex Pattern();

    public static string Substitute(string value, IReadOnlyDictionary<string, string>? secrets = null) =>
        Pattern().Replace(value, m =>
        {
            // A secret wins over the environment. An unset name becomes "", so "Bearer ${TOKEN}"
            // turns into "Bearer ".
            string name = m.Groups[1].Value;
            return (secrets != null && secrets.TryGetValue(name, out var s) ? s : null)
                   ?? Environment.GetEnvironmentVariable(name)
                   ?? "";
        });

    /// The distinct variable names referenced in the value that are NOT set in the
    /// given secrets or the environment, in first-seen order.
    public static IReadOnlyList<string> UnsetNames(string value, IReadOnlyDictionary<string, string>? secrets = null) =>
        [.. Pattern().Matches(value)
            .Select(m => m.Groups[1].Value)
            .Distinct(StringComparer.Ordinal)
            .Where(name => !(secrets?.ContainsKey(name) ?? false) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))];

    public static bool UsesPlaceholder(string value) => Pattern().IsMatch(value);
}

using System.Text.Json.Nodes;
using BridaVan.Persistence;

namespace BridaVan.Configuration;

/// <summary>
/// A configuration value that is a reference to a secret rather than its content.
/// </summary>
public static class SecretRef
{
    /// <summary>
    /// The scheme referring to a secret kept in the OS keychain.
    /// </summary>
    public const string OsKeychainScheme = "os-keychain";

    /// <summary>
    /// The member holding a secret reference's kind in its JSON form.
    /// </summary>
    public const string TypeName = "type";

    /// <summary>
    /// The member holding a secret reference's target in its JSON form.
    /// </summary>
    public const string PathName = "path";

    /// <summary>
    /// The literal marking a secret reference in its JSON form.
    /// </summary>
    public const string SecretType = "secret";

    private const string OsKeychainPrefix = "os-keychain://";
    private const char ScopeSeparator = '/';

    /// <summary>
    /// The reference to a secret kept in the OS keychain.
    /// </summary>
    public static string ToOsKeychainRef(string secretName)
    {
        return OsKeychainPrefix + secretName;
    }

    /// <summary>
    /// The reference to a secret kept in a keychain <paramref name="scope"/>.
    /// </summary>
    public static string ToOsKeychainRef(PersistenceScope scope, string secretName)
    {
        return $"{OsKeychainPrefix}{ScopeSegment(scope)}{ScopeSeparator}{secretName}";
    }

    /// <summary>
    /// Whether the value is a reference to a secret kept outside the configuration.
    /// </summary>
    public static bool IsRef(string? value)
    {
        return value is not null && value.StartsWith(OsKeychainPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// The name the secret kept in the OS keychain is stored under; <see langword="null"/> when not a reference to one.
    /// </summary>
    public static string? OsKeychainNameOf(string? value)
    {
        return IsRef(value) ? value![OsKeychainPrefix.Length..] : null;
    }

    /// <summary>
    /// The name the secret kept in the <paramref name="scope"/> is stored under; <see langword="null"/> when the value is no such reference.
    /// </summary>
    public static string? OsKeychainNameIn(PersistenceScope scope, string? value)
    {
        var prefix = $"{ScopeSegment(scope)}{ScopeSeparator}";
        var name = OsKeychainNameOf(value);
        // A name that is only the scope and separator is no reference in that scope.
        return name is not null && name.StartsWith(prefix, StringComparison.Ordinal) && name.Length > prefix.Length
            ? name[prefix.Length..]
            : null;
    }

    /// <summary>
    /// The JSON form of a secret reference's value.
    /// </summary>
    public static JsonObject ToJson(string reference)
    {
        return new JsonObject { [TypeName] = SecretType, [PathName] = reference };
    }

    /// <summary>
    /// The reference in its JSON form; <see langword="null"/> when the node is not one.
    /// </summary>
    public static string? FromJson(JsonNode? node)
    {
        // Both members must be strings; a non-string path gives null even when the type matches.
        return node is JsonObject json && Text(json[TypeName]) == SecretType ? Text(json[PathName]) : null;
    }

    private static string? Text(JsonNode? node)
    {
        return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>
    /// The configuration with every reference to a secret replaced by the secret's content, taken from the secrets given by name.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ResolveAll(
        IReadOnlyDictionary<string, string> config,
        IReadOnlyDictionary<string, string> secrets)
    {
        // With no reference present the same dictionary is handed back, not a copy.
        if (!config.Values.Any(IsRef))
        {
            return config;
        }

        var resolved = new Dictionary<string, string>(config);
        foreach (var (fullPath, reference) in config)
        {
            if (OsKeychainNameOf(reference) is { } name)
            {
                // A secret missing from the store resolves to an empty string, so the key stays
                // present.
                resolved[fullPath] = secrets.TryGetValue(name, out var value) ? value : string.Empty;
            }
        }

        return resolved;
    }

    private static string ScopeSegment(PersistenceScope scope)
    {
        // Each capital after the first gets a leading hyphen and everything is lowercased, turning
        // UserData into user-data.
        return string.Concat(scope.ToString().Select(static (c, i) =>
            char.IsUpper(c) && i > 0
                ? $"-{char.ToLowerInvariant(c)}"
                : $"{char.ToLowerInvariant(c)}"));
    }
}

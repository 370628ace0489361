namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// Helpers for the <c>os-keychain://&lt;name&gt;</c> config-value scheme. The reference is stored
/// verbatim in a configuration value and is resolved against a dictionary of secrets.
/// </summary>
public static class SecretRef
{
    /// <summary>The URI scheme indicating a configuration value references a secret.</summary>
    public const string OsKeychainScheme = "os-keychain";

    /// <summary>Produces the scheme value for a secret name: <c>os-keychain://&lt;name&gt;</c>.</summary>
    public static string ToOsKeychainRef(string secretName) => OsKeychainScheme + "://" + secretName;

    /// <summary>Whether <paramref name="value"/> is an <c>os-keychain://</c> reference.</summary>
    public static bool IsRef(string? value) => value is not null && value.StartsWith(OsKeychainScheme + "://", StringComparison.Ordinal);

    /// <summary>The <c>&lt;name&gt;</c> part of an <c>os-keychain://&lt;name&gt;</c> reference, or <c>null</c>.</summary>
    public static string? OsKeychainNameOf(string? value)
    {
        if (!IsRef(value))
        {
            return null;
        }

        return value!.Substring((OsKeychainScheme + "://").Length);
    }

    /// <summary>
    /// Resolves every <c>os-keychain://&lt;name&gt;</c> value in <paramref name="config"/> against
    /// <paramref name="secrets"/>. Missing secrets resolve to the empty string. When no value is a
    /// reference the original dictionary is returned unchanged.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ResolveAll(IReadOnlyDictionary<string, string> config, IReadOnlyDictionary<string, string> secrets)
    {
        // Fast path: with no reference present the caller gets the same instance back, so callers
        // must not assume a fresh copy.
        if (!config.Values.Any(IsRef))
        {
            return config;
        }

        // Copy first so non-reference values carry over and the input dictionary is never mutated
        // while it is enumerated.
        var resolved = new Dictionary<string, string>(config);
        foreach (var (key, value) in config)
        {
            var secretName = OsKeychainNameOf(value);
            if (secretName is null)
            {
                continue;
            }

            // A missing secret becomes empty text rather than throwing, so the run proceeds with a
            // blank value.
            resolved[key] = secrets.TryGetValue(secretName, out var secret) ? secret : "";
        }

        return resolved;
    }
}

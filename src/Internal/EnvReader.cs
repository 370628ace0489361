namespace BridaVan.Internal;

/// <summary>
/// Resolves configuration values from explicit arguments first, then environment
/// variables. The null-coalesce chain is the entire resolution logic — do not add a
/// configuration framework for this.
/// </summary>
internal static class EnvReader
{
  /// <summary>
  /// Empty variables count as unset, so "NAME=" falls through to the default instead of yielding an
  /// empty string.
  /// </summary>
  public static string? Get(string name) =>
    Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

  /// <summary>
  /// Only a null explicit value defers to the environment; an explicit empty string is returned as
  /// is.
  /// </summary>
  public static string Resolve(string? explicitValue, string envVar, string defaultValue) =>
    explicitValue ?? Get(envVar) ?? defaultValue;

  /// <summary>
  /// Resolves a value that has no built-in default (returns null when neither the explicit
  /// value nor the environment variable is set).
  /// </summary>
  public static string? ResolveOptional(string? explicitValue, string envVar) =>
    explicitValue ?? Get(envVar);

  public static bool Resolve(bool? explicitValue, string envVar, bool defaultValue)
  {
    if (explicitValue.HasValue)
    {
      return explicitValue.Value;
    }

    var raw = Get(envVar);
    if (raw is null)
    {
      return defaultValue;
    }

    // Case and surrounding whitespace are ignored, so " Yes " is true; any other text throws
    // rather than using the default.
    return raw.Trim().ToLowerInvariant() switch
    {
      "true" or "yes" or "on" or "1" => true,
      "false" or "no" or "off" or "0" => false,
      _ => throw new ConfigurationException(
        $"Environment variable {envVar} has invalid boolean value '{raw}'.")
    };
  }
}

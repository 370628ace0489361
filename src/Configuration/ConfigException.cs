namespace BridaVan.Configuration;

/// <summary>The configuration could not be read, written or understood.</summary>
public class ConfigException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>The configuration holds values that fail their checks.</summary>
public sealed class ConfigInvalidException(IReadOnlyList<ConfigError> errors)
    : ConfigException("The configuration is invalid: " + string.Join("; ", errors))
{
    public IReadOnlyList<ConfigError> Errors { get; } = errors;
}

/// <summary>The types that make up the catalog do not hold together; a fault in the program, not in the settings.</summary>
public sealed class ConfigSchemaInvalidException(string message) : ConfigException(message);

/// <summary>A value given for one setting cannot be taken.</summary>
public sealed class ConfigValueInvalidException(string path, string origin, string reason)
    : ConfigException($"{path} (from {origin}) {reason}")
{
    public string Path { get; } = path;
    public string Origin { get; } = origin;
    public string Reason { get; } = reason;
}

/// <summary>A settings document cannot be read as one.</summary>
public class ConfigDocumentInvalidException(string origin, string reason, Exception? inner)
    : ConfigException($"{origin} cannot be read: {reason}", inner)
{
    public string Origin { get; } = origin;
    public string Reason { get; } = reason;
}

/// <summary>A settings document was written by a newer version of BridaVan, so this one leaves it alone.</summary>
public sealed class ConfigDocumentNewerException(string origin, int version, int supported)
    : ConfigDocumentInvalidException(origin, $"it was written by a newer BridaVan (version {version}; this one reads up to {supported})", null)
{
    public int Version { get; } = version;
    public int Supported { get; } = supported;
}

/// <summary>A section cannot be written to the scope asked for.</summary>
public sealed class ConfigScopeRefusedException(string key, string scope, string reason)
    : ConfigException($"'{key}' cannot be stored at {scope}: {reason}")
{
    public string Key { get; } = key;
    public string Scope { get; } = scope;
    public string Reason { get; } = reason;
}

/// <summary>No setting of the catalog bears the key.</summary>
public sealed class UnknownSettingException(string path) : ConfigException($"'{path}' is no setting.")
{
    public string Path { get; } = path;
}

namespace BridaVan;

/// <summary>
/// A named secret value that an agent replaces in text it handles.
/// The name is exposed through <see cref="Placeholder" />
/// (<c>&lt;|secret|&gt;name&lt;|secret|&gt;</c>); the value is only returned by
/// <see cref="GetSecretValue"/>.
/// </summary>
public sealed class Secret
{
    /// <summary>
    /// Prefix and suffix are the same marker, so a placeholder is the name wrapped in that marker
    /// on both sides.
    /// </summary>
    internal const string PlaceholderPrefix = "<|secret|>";
    internal const string PlaceholderSuffix = "<|secret|>";

    private readonly string _value;

    /// <param name="name">The secret's name, e.g. <c>"google_password"</c>.</param>
    /// <param name="value">The secret's actual value.</param>
    /// <param name="description">A human-readable description of the secret.</param>
    public Secret(string name, string value, string description = "")
    {
        // An empty name would yield a placeholder with nothing between the markers, so it is
        // rejected along with null.
        ArgumentException.ThrowIfNullOrEmpty(name, nameof(name));
        ArgumentNullException.ThrowIfNull(value, nameof(value));
        ArgumentNullException.ThrowIfNull(description, nameof(description));
        Name = name;
        _value = value;
        Description = description;
    }

    /// <summary>The secret's name.</summary>
    public string Name { get; }

    /// <summary>A human-readable description of the secret.</summary>
    public string Description { get; }

    /// <summary>The placeholder for this secret, <c>&lt;|secret|&gt;name&lt;|secret|&gt;</c>.</summary>
    public string Placeholder => PlaceholderPrefix + Name + PlaceholderSuffix;

    /// <summary>The secret's actual value.</summary>
    public string GetSecretValue() => _value;

    /// <summary>
    /// The value is masked so that logging or string interpolation of a secret shows only its name.
    /// </summary>
    public override string ToString() => $"Secret(Name={Name}, Value=**********)";
}

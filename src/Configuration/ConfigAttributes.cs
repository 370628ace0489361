using System.Collections.Generic;
using System.Text.Json.Serialization;
using BridaVan.Persistence;

namespace BridaVan.Configuration;

/// <summary>The key a section is stored under.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ConfigKeyAttribute : Attribute
{
    /// <summary>
    /// The key is taken as given, with no check that it is unique or well formed.
    /// </summary>
    public ConfigKeyAttribute(string key) => Key = key;
    public string Key { get; }

    /// <summary>
    /// A variant type to use when the section is absent; null leaves the choice to the reader.
    /// </summary>
    public Type? Default { get; init; }
}

/// <summary>
/// Marks a property whose fields are written at the level of its owner.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class InlineAttribute : Attribute { }

/// <summary>
/// Marks a property that holds a secret value.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SecretAttribute : Attribute { }

/// <summary>Takes effect only after a restart.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public sealed class AppliesAfterRestartAttribute : Attribute { }

/// <summary>The key of the <c>AppSettings</c> section holding the same value.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AppSettingAttribute(string key) : Attribute
{
    public string Key { get; } = key;
}

/// <summary>An environment variable interpreted by some part of the product, documented with its help line.</summary>
[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Property, AllowMultiple = true)]
public sealed class EnvAttribute(string name, string? help = null) : Attribute
{
    public string Name { get; } = name;
    public string? Help { get; } = help;
    /// <summary>
    /// The section the variable belongs to; null when it is declared on the assembly alone.
    /// </summary>
    public string? Section { get; init; }
}

/// <summary>Documented by the section but supplied by the host.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class HostAttribute : Attribute { }

/// <summary>Rejected outright on reading, and never written to the file.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ExplicitAttribute : Attribute { }

/// <summary>A variant that takes its settings from the environment directly, its schema derived from the arguments handed to it.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class VariantFromEnvAttribute(string variant, params string[] variables) : Attribute
{
    public string Variant { get; } = variant;
    /// <summary>
    /// The array is kept as handed in; an empty list means no variables feed the variant.
    /// </summary>
    public IReadOnlyList<string> Variables { get; } = variables;
}

/// <summary>The scopes a section may be written to.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ScopesAttribute(params PersistenceScope[] allowed) : Attribute
{
    public IReadOnlyList<PersistenceScope> Allowed { get; } = allowed;

    /// <summary>The scope a section is written to when none is given.</summary>
    /// <remarks>Not every scope is creatable, so no default can be assumed.</remarks>
    public PersistenceScope Default { get => _default; init => (_default, HasDefault) = (value, true); }
    /// <summary>
    /// Set by the Default initializer, so a default equal to the enum's zero value is still told
    /// apart from none.
    /// </summary>
    public bool HasDefault { get; private init; }
    private PersistenceScope _default;
}

/// <summary>A user-scope section that replaces developer scope's wholesale — none of its own settings merge across that boundary.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ReplaceAttribute : Attribute { }

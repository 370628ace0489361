namespace BridaVan.Configuration;

using System;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// <summary>
/// One part of the configuration: what it is (a <see cref="Type" />), sitting under its <see cref="Parent" />,
/// what it defaults to (a <see cref="DefaultType" />, a concrete part), and where it keeps (its
/// <see cref="Scopes"/>). A section is built up with <c>with</c>.
/// </summary>
public sealed record ConfigSectionType(string Key, Type Type, Type DefaultType, string? Inline = null)
{
    /// <summary>
    /// The type of the instance this part sits in — <see cref="BridaVanConfig" /> for a part at the top of the tree.
    /// Found once, at scan time, from the <c>IConfigPart&lt;…&gt;</c> a part implements.
    /// </summary>
    public Type Parent { get; init; } = typeof(BridaVanConfig);

    /// <summary>
    /// Where the configuration loads and saves this tree, if the part names it.
    /// </summary>
    public ScopesAttribute? Scopes { get; init; }

    /// <summary>Splits the key into its segments.</summary>
    public string[] GetSegments()
    {
        // The key's segments, so "a.b" gives ["a", "b"].
        return Key.Split('.');
    }

    /// <summary>Builds the configuration to take for granted — every property at its default.</summary>
    public IBridaVanConfig CreateDefault()
    {
        // Throws if the default type does not implement IBridaVanConfig, since the default must
        // itself be a config.
        return Activator.CreateInstance(DefaultType) as IBridaVanConfig
               ?? throw new ConfigSchemaInvalidException(
                   $"The default of section '{Key}', {DefaultType.Name}, is not a config.");
    }
}

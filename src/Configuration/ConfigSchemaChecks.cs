namespace BridaVan.Configuration;

using System;
using System.Linq;
using BridaVan.Persistence;

/// <summary>
/// A <see cref="ConfigSchema" /> must hold together — no two sections on one key, no two settings on one variable,
/// and no section on a property or an inline value of the section it sits under — or it is no configuration at all.
/// </summary>
internal static partial class ConfigSchemaChecks
{
    public static void Check(ConfigSchema catalog)
    {
        // Keys compare ordinally, so "Net" and "net" are different keys here although Find ignores
        // case.
        var doubled = catalog.Sections.GroupBy(s => s.Key, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1);
        if (doubled is not null)
        {
            throw new ConfigSchemaInvalidException(
                $"The sections {string.Join(" and ", doubled.Select(s => s.Type.Name))} share the key " +
                $"'{doubled.Key}'.");
        }

        // Any variable claimed by two settings fails the whole catalog; the first such variable is
        // reported.
        var variable = catalog.Fields.SelectMany(f => f.EnvironmentVariables).GroupBy(v => v, StringComparer.Ordinal)
            .FirstOrDefault(g => g.Count() > 1);
        if (variable is not null)
        {
            throw new ConfigSchemaInvalidException(
                $"Two settings share the environment variable {variable.Key}.");
        }

        // Runs after the duplicate checks, so each section here has a unique key.
        foreach (var section in catalog.Sections)
        {
            // No section lands on a property of the part it sits under — the tree could not take both.
            CheckNesting(catalog, section);

            CheckScopes(catalog, section);
        }
    }

    /// <summary>No section may land on a property of the part it sits under — the tree could not take both.</summary>
    private static void CheckNesting(ConfigSchema catalog, ConfigSectionType section)
    {
        // The first section whose key prefixes this one is taken as its parent; in key order that
        // is the shortest such prefix.
        if (catalog.Sections.FirstOrDefault(p =>
                section.Key.StartsWith(p.Key + ".", StringComparison.Ordinal)) is not { } parent)
        {
            return;
        }

        // An inline parent is a single value, so nothing can nest beneath it.
        if (parent.Inline is not null)
        {
            throw new ConfigSchemaInvalidException(
                $"Section '{section.Key}' sits under '{parent.Key}', which is one value.");
        }

        // The segment right after the parent's prefix, e.g. "proxy" for "net.proxy.auth" under
        // "net".
        var next = section.GetSegments()[parent.GetSegments().Length];
        if (SchemaScan.Settable(parent.Type).Any(p => SchemaScan.SegmentOf(p.Name) == next))
        {
            throw new ConfigSchemaInvalidException(
                $"Section '{section.Key}' lands on the property '{next}' of section '{parent.Key}'.");
        }
    }

    /// <summary>
    /// Scopes, the default among them, that CheckScopes treats as keeping no configuration.
    /// </summary>
    private static readonly PersistenceScope[] NoConfiguration = [PersistenceScope.Memory, PersistenceScope.Host];

    /// <summary>
    /// Scopes CheckScopes treats as travelling with the project or the user.
    /// </summary>
    private static readonly PersistenceScope[] Travelling = [PersistenceScope.Project, PersistenceScope.UserInsecure];
}

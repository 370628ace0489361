using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.Persistence;

namespace BridaVan.Configuration;

/// <summary>
/// Which configuration source wins over which, and which persistence scopes hold configuration.
/// </summary>
public static class ConfigPrecedence
{
    // Lowest first: a later layer wins over an earlier one.
    static readonly ConfigSource[] Sources =
    [
        ConfigSource.Default,
        ConfigSource.AppSettings,
        ConfigSource.Stored,
        ConfigSource.Remote,
        ConfigSource.Imported,
        ConfigSource.Document,
        ConfigSource.DotEnv,
        ConfigSource.Memory,
        ConfigSource.InProcess,
        ConfigSource.Profile,
        ConfigSource.CliProfile,
        ConfigSource.SystemEnvironment,
        ConfigSource.UserEnvironment,
        ConfigSource.Environment,
        ConfigSource.User,
        ConfigSource.Flag,
    ];

    /// <summary>The layers in precedence order: by source, then by scope.</summary>
    public static IReadOnlyList<ConfigLayer> Order(IEnumerable<ConfigLayer> layers)
        => [.. layers.OrderBy(l => SourceRank(l.Source)).ThenBy(l => l.Scope is { } scope ? Rank(scope) : 0)];

    static int SourceRank(ConfigSource source)
    {
        // A source missing from the list throws instead of sorting at an arbitrary place.
        var rank = Array.IndexOf(Sources, source);
        return rank >= 0
            ? rank
            : throw new ArgumentOutOfRangeException(nameof(source), source, "This source has no place in the order.");
    }

    /// <summary>The scopes that can hold configuration - those that keep values.</summary>
    public static IReadOnlyList<PersistenceScope> Scopes { get; } =
    [
        PersistenceScope.Process,
        PersistenceScope.User,
        PersistenceScope.Project,
        PersistenceScope.ProjectLocal,
    ];

    public static bool HoldsConfiguration(PersistenceScope scope) => Scopes.Contains(scope);

    public static int Rank(PersistenceScope scope)
    {
        // Process ranks 0, User 1, Project 2 and ProjectLocal 3; any other scope throws, so callers check HoldsConfiguration
        // first.
        var rank = Scopes.ToList().IndexOf(scope);
        return rank >= 0
            ? rank
            : throw new ArgumentOutOfRangeException(
                nameof(scope), scope, "This scope holds no configuration.");
    }
}

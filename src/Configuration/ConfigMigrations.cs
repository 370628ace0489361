using System.Reflection;
using System.Text.Json.Nodes;

namespace BridaVan.Configuration;

/// <summary>
/// Brings configuration written by an older program revision into the form this revision expects.
/// </summary>
/// <typeparam name="TSource">Where the older configuration is read from.</typeparam>
public interface IConfigMigration<in TSource>
{
    /// <summary>
    /// The part of the configuration the migration brings, by the configuration's node type.
    /// </summary>
    Type Part { get; }

    /// <summary>
    /// The part's older value, read from where the migration reads from; <see langword="null"/> when there is nothing there.
    /// </summary>
    Task<IBridaVanConfig?> ReadAsync(TSource source, CancellationToken cancellationToken);

    /// <summary>
    /// Remove what the migration read, from where the migration reads from.
    /// </summary>
    Task ForgetAsync(TSource source, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}

/// <summary>
/// The result of bringing an older configuration to the form this revision writes.
/// </summary>
/// <param name="Config">The configuration after the migration.</param>
/// <param name="Done">The keys of the parts that were read, whether found or not.</param>
/// <param name="Report">The parts of the configuration the migration could not use.</param>
/// <param name="Migrated">The keys of the parts that were found and brought into the form this revision expects.</param>

public sealed record ConfigMigrationResult(
    Config Config,
    IReadOnlySet<string> Done,
    IReadOnlyList<ConfigError> Report,
    IReadOnlySet<string> Migrated)
{
    /// <summary>
    /// The keys of the parts that were found, migrated or not.
    /// </summary>
    public IReadOnlySet<string> Found { get; init; } = new HashSet<string>();

    /// <summary>
    /// The keys of the parts that could not be read.
    /// </summary>
    public IReadOnlySet<string> Failed { get; init; } = new HashSet<string>();
}

/// <summary>
/// Running configuration migrations over a configuration.
/// </summary>
public static class ConfigMigrations
{
    /// <summary>
    /// The migrations the assemblies carry, each constructed anew.
    /// </summary>
    public static IReadOnlyList<IConfigMigration<TSource>> In<TSource>(IEnumerable<Assembly> assemblies)
    {
        var migrations = new List<IConfigMigration<TSource>>();
        // Types without a parameterless constructor are skipped, and each match is a fresh
        // instance on every call.
        migrations.AddRange(
            (from type in assemblies.Distinct().SelectMany(static a => a.GetTypes())
             where type is { IsAbstract: false, IsInterface: false }
                   && typeof(IConfigMigration<TSource>).IsAssignableFrom(type)
                   && type.GetConstructor(Type.EmptyTypes) is not null
             select Activator.CreateInstance(type) as IConfigMigration<TSource>)
            .OfType<IConfigMigration<TSource>>());

        return migrations.AsReadOnly();
    }

    /// <summary>
    /// Every part that is not already current is read by its own migration and brought into the form this revision writes; the parts written by the newest revision are left to themselves.
    /// </summary>
    /// <typeparam name="TSource">Where the older configuration is read from.</typeparam>
    /// <param name="config">The newest configuration, the shipped defaults and the user's settings overlaid.</param>
    /// <param name="migrations">The migrations, each alone for the part it reads.</param>
    /// <param name="source">Where the migrations read from.</param>
    /// <param name="cannotBeRead">Whether reading a part's old value failed in a way a part is left to its default over.</param>
    /// <param name="cancellationToken">A token that lets the asynchronous work be cancelled.</param>
    public static async Task<ConfigMigrationResult> RunAsync<TSource>(
        Config config,
        IEnumerable<IConfigMigration<TSource>> migrations,
        TSource source,
        Func<Exception, bool> cannotBeRead,
        CancellationToken cancellationToken = default)
    {
        var raw = config.ToRaw();
        var run = new Run();

        foreach (var migration in migrations)
        {
            // The first section whose type accepts the migration's part is used; a migration with
            // no matching section is skipped without being recorded.
            var part = config.Catalog.Sections.FirstOrDefault(s => s.Type.IsAssignableFrom(migration.Part));
            if (part is null)
            {
                continue;
            }

            // A part counts as held by the newer configuration when it is a non-empty object or
            // any scalar; an empty object lets the migration fill it.
            var held = JsonPath.Get(raw, part.GetSegments()) is JsonObject o ? o.Count > 0 : JsonPath.Get(raw, part.GetSegments()) is JsonValue;
            try
            {
                var found = await migration.ReadAsync(source, cancellationToken).ConfigureAwait(false);
                // Recorded as done only after a successful read, so a failed read appears in
                // Failed but not in Done.
                run.Done.Add(part.Key);
                if (found is null)
                {
                    continue;
                }

                run.Found.Add(part.Key);
                // The newer value wins: the old one is counted as found but never applied.
                if (held)
                {
                    continue;
                }

                config = config.With(found);
                run.Migrated.Add(part.Key);
            }
            catch (Exception ex) when (cannotBeRead(ex))
            {
                run.Failed.Add(part.Key);
                // A held part keeps its value, so a failed read there is not reported.
                if (!held)
                {
                    run.Report.Add(new ConfigError(
                        part.Key,
                        $"starts at its default: its old value could not be read ({ex.Message.TrimEnd('.')})"));
                }
            }
        }

        // Validation runs once after every migration, and only errors in parts actually migrated
        // are reset; errors elsewhere are left as they are.
        var (cleaned, dropped) = ResetRefused(config, run.Migrated);
        config = cleaned;
        run.Report.AddRange(dropped);

        return new ConfigMigrationResult(config, run.Done, run.Report, run.Migrated)
        {
            Found = run.Found,
            Failed = run.Failed
        };
    }

    private static (Config Config, IReadOnlyList<ConfigError> Dropped) ResetRefused(
        Config config,
        HashSet<string> parts)
    {
        var refused = ConfigValidator
            .Check(config)
            .Where(e =>
            {
                var field = config.Catalog.Find(e.Path);
                return field is not null && parts.Contains(field.Section);
            })
            .ToList();
        if (refused.Count == 0)
        {
            return (config, []);
        }

        var raw = config.ToRaw();
        foreach (var error in refused)
        {
            // Removing the field's value lets rebuilding from raw give it its default.
            JsonPath.Remove(raw, config.Catalog.Get(error.Path).Segments);
        }

        return (Config.FromRaw(config.Catalog, raw, config.Variables, "the migrated configuration"), refused);
    }

    private sealed class Run
    {
        public HashSet<string> Done { get; } = new(StringComparer.Ordinal);

        public HashSet<string> Found { get; } = new(StringComparer.Ordinal);

        public HashSet<string> Failed { get; } = new(StringComparer.Ordinal);

        public HashSet<string> Migrated { get; } = new(StringComparer.Ordinal);

        public List<ConfigError> Report { get; } = new();
    }
}

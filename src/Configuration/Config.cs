using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaVan.Configuration;

/// <summary>
/// The configuration as a value: the raw text and the configuration to be used together,
/// both frozen at the moment of the load.
/// </summary>
/// <remarks>Immutable and normalized. Every transition out of this type returns a new instance.</remarks>
public sealed class Config : IEquatable<Config>
{
    /// <summary>
    /// Kept pruned and private; callers only ever get deep copies, so the value cannot change after
    /// the load.
    /// </summary>
    private readonly JsonObject _raw;
    private readonly ConfigResolved _resolved;

    /// <summary>
    /// Paths left unread; empty unless set through WithUnread.
    /// </summary>
    public IReadOnlyList<string> Unread { get; private init; } = Array.Empty<string>();

    private Config(ConfigSchema catalog, JsonObject raw, ConfigResolved resolved, Func<string, string> variables)
    {
        (Catalog, _raw, _resolved, Variables) = (catalog, raw, resolved, variables);
    }

    public ConfigSchema Catalog { get; }

    public Func<string, string> Variables { get; }

    public static Config Defaults(ConfigSchema catalog, Func<string, string>? variables = null) =>
        FromRaw(catalog, [], variables, "the defaults");

    /// <summary>Reads a configuration from a copy of <paramref name="raw"/>; later changes to
    /// <paramref name="raw"/> do not reach it.</summary>
    public static Config FromRaw(ConfigSchema catalog, JsonObject raw, Func<string, string>? variables, string origin)
    {
        // Cloned so later edits to the caller's object cannot reach this instance, then pruned so
        // empty branches do not affect equality.
        var settled = (JsonObject)raw.DeepClone();
        JsonPath.Prune(settled);
        // Null means the process environment; the same function is kept so With resolves
        // references against it again.
        var processable = variables ?? ProcessVariables;
        return new Config(catalog, settled, ConfigReader.Resolve(catalog, settled, processable, origin), processable);
    }

    /// <summary>A copy that lists the given paths as unread.</summary>
    public Config WithUnread(IEnumerable<string> paths) => new(Catalog, _raw, _resolved, Variables)
    {
        Unread = [.. paths],
    };

    /// <returns>A copy of the raw configuration.</returns>
    public JsonObject ToRaw() => (JsonObject)_raw.DeepClone();

    /// <summary>The configuration as resolved, each section in its place.</summary>
    public JsonObject ToResolved()
    {
        var raw = new JsonObject();
        // Ordinal key order makes the output identical for equal configurations.
        foreach (var (_, record) in _resolved.Sections.OrderBy(p => p.Key, StringComparer.Ordinal))
            ConfigJson.PlaceSection(raw, Catalog.SectionOf(record.GetType()), record);
        return raw;
    }

    /// <exception cref="ArgumentException">The section does not hold a <typeparamref name="T"/>.</exception>
    public T Get<T>() where T : class, IBridaVanConfig
    {
        // The key comes from the type's catalog entry, so a variant stored under another key is
        // still found.
        var key = Catalog.SectionOf(typeof(T)).Key;
        return this[key] as T
            ?? throw new ArgumentException($"Section '{key}' holds a {this[key].GetType().Name}, not a {typeof(T).Name}.");
    }

    /// <exception cref="ArgumentException">The catalog has no section <paramref name="key"/>, or it does not hold a <typeparamref name="T"/>.</exception>
    public T Get<T>(string key) where T : class, IBridaVanConfig => this[key] as T
        ?? throw new ArgumentException($"Section '{key}' holds a {this[key].GetType().Name}, not a {typeof(T).Name}.", nameof(key));

    /// <exception cref="ArgumentException">The catalog has no section <paramref name="key"/>.</exception>
    public IBridaVanConfig this[string key] => _resolved.Sections.TryGetValue(key, out var record)
        ? record : throw new ArgumentException($"The catalog has no section '{key}'.", nameof(key));

    /// <summary>A copy with <paramref name="section"/> written in place of its section.</summary>
    public Config With(IBridaVanConfig section)
    {
        // Works on a copy and loads the result again, so the new value is validated and normalized
        // like any load.
        var raw = ToRaw();
        var type = Catalog.SectionOf(section.GetType());
        ConfigWriter.WriteSection(raw, Catalog, type, section, new ConfigWriter.Context());
        return FromRaw(Catalog, raw, Variables, "the changed configuration");
    }

    public IReadOnlyList<ConfigError> Warnings => _resolved.Warnings;

    internal IEnumerable<KeyValuePair<string, IBridaVanConfig>> Sections => _resolved.Sections;

    /// <summary>
    /// Equality is by raw text only: two configurations from different variable sources compare
    /// equal if their files match.
    /// </summary>
    public bool Equals(Config? other) =>
        other is not null && JsonNode.DeepEquals(_raw, other._raw);

    public override bool Equals(object? obj) => Equals(obj as Config);

    /// <summary>
    /// Consistent with Equals only while equal trees serialize alike, which holds when they are
    /// built in the same key order.
    /// </summary>
    public override int GetHashCode() => _raw.ToJsonString().GetHashCode(StringComparison.Ordinal);

    public override string ToString() => _raw.ToJsonString();

    public static Func<string, string> ProcessVariables { get; } = Environment.GetEnvironmentVariable;
}

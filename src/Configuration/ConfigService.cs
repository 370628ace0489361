namespace BridaVan.Configuration;

using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using Persistence;

/// <summary>
/// Resolves the effective configuration: defaults, then the layers held by the store of each scope and the supplied
/// layers, in <see cref="ConfigPrecedence.Order" />. Values are resolved once a <see cref="ConfigService.LoadAsync" />
/// completes; a failed reload keeps the previous resolution. Changes are written back to the store serving a scope.
/// </summary>
public sealed class ConfigService : IConfigService
{
    private readonly ConfigSchema _catalog;
    private readonly IReadOnlyList<IConfigStore> _stores;
    private readonly Func<IReadOnlyList<ConfigLayer>> _layers;
    private readonly TimeProvider _time;
    private readonly Func<string, string>? _variables;

    /// <summary>Creates the service.</summary>
    /// <param name="layers">A provider of live unscoped layers, consulted on every <see cref="LoadAsync" />.</param>
    /// <param name="stores">The store for each per-user scope.</param>
    /// <param name="catalog">Catalog of the static configuration.</param>
    /// <param name="time">Time provider for stored-entry timestamps and resolution; defaults to the system clock.</param>
    /// <param name="variables">Resolves known <c>{KEY}</c> references inside configuration values (literal by default).</param>
    public ConfigService(
        ConfigSchema catalog,
        IEnumerable<IConfigStore> stores,
        Func<IReadOnlyList<ConfigLayer>>? layers = null,
        TimeProvider? time = null,
        Func<string, string>? variables = null)
    {
        _catalog = catalog;
        _stores = [.. stores];
        _layers = layers ?? (static () => []);
        _time = time ?? TimeProvider.System;
        _variables = variables;
        // Stores are checked before they are sorted; ordering stores for a scope that holds no
        // configuration would give them no valid rank.
        if (_stores.FirstOrDefault(static s => !ConfigPrecedence.HoldsConfiguration(s.Scope)) is { } serverless)
        {
            throw new ArgumentException($"A store serves {serverless.Scope}, which holds no configuration.", nameof(stores));
        }

        // A scope with two stores would leave StoreFor and TargetOf choosing one at random, so a
        // duplicate is refused here.
        if (_stores.GroupBy(static s => s.Scope).FirstOrDefault(static g => g.Count() > 1) is { } doubled)
        {
            throw new ArgumentException($"Two stores serve {doubled.Key}; a scope has one store.", nameof(stores));
        }

        var ordered = new List<IConfigStore>();
        // Stores are loaded in rank order; ConfigPrecedence.Order still sorts the combined layers
        // in LoadAsync.
        ordered.AddRange(_stores.OrderBy(static s => ConfigPrecedence.Rank(s.Scope)));
        _stores = ordered;
        // Before the first LoadAsync, Current holds only the defaults, so Get works without a
        // load.
        Current = ConfigResolver.Resolve(Config.Defaults(catalog, _variables), [], _time.GetUtcNow());
    }

    /// <summary>The effective configuration: resolved, validated, with a source attributed to every value.</summary>
    public ResolvedConfig Current { get; private set; }

    /// <summary>Raised when a reload produces a different effective configuration.</summary>
    public event EventHandler? Changed;

    /// <summary>Reads every layer from its store, plus the supplied live ones, in precedence order, and makes the result current.</summary>
    /// <param name="cancellationToken">Cooperative cancellation.</param>
    public async Task<ResolvedConfig> LoadAsync(CancellationToken cancellationToken = default)
    {
        var layers = new List<ConfigLayer>();
        var unread = new List<string>();
        foreach (var store in _stores)
        {
            var record = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (record is not null)
            {
                // Stored layers are tagged with their scope so precedence and origin can tell
                // stores apart.
                layers.Add(new ConfigLayer(ConfigSource.Stored, record.ToRaw()) { Scope = store.Scope });
                unread.AddRange(record.Unread);
            }
        }

        // The live layers are fetched fresh on every load, never cached.
        layers.AddRange(_layers());
        var ordered = ConfigPrecedence.Order(layers);
        var resolved = ConfigResolver.Resolve(Config.Defaults(_catalog, _variables), ordered, _time.GetUtcNow());

        var stale = new List<string>();
        // Unread paths are reported only while a store still supplies their value; once arguments,
        // an environment or the user source overrides them, the unread store value no longer
        // matters.
        stale.AddRange(unread.Where(p => resolved.SourceOf(p) is not (ConfigSource.Arguments or ConfigSource.UserEnvironment or ConfigSource.SystemEnvironment or ConfigSource.User)));
        resolved = resolved with { Unread = stale, Layers = ordered };
        // Only the resolved value is compared, so a reload that changes sources or layers alone
        // raises no Changed event.
        var changed = !Equals(resolved.Value, Current.Value);
        Current = resolved;
        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        return resolved;
    }

    /// <summary>The value of one part of the configuration.</summary>
    public T Get<T>()
        where T : class, IBridaVanConfig => Current.Value.Get<T>();

    /// <summary>Changes one part and stores the fields it changed, at <paramref name="scope" /> when given, else at the scope the code picks.</summary>
    /// <param name="change">Returns the part to store, from its current value.</param>
    /// <param name="scope">Where to store it, overriding the code.</param>
    /// <param name="cancellationToken">Cooperative cancellation.</param>
    /// <typeparam name="T">The part.</typeparam>
    /// <returns>What was stored, and where; the paths a higher source still overrides.</returns>
    /// <exception cref="ConfigScopeRefusedException">Where it is not one this section holds.</exception>
    public async Task<ConfigChange<T>> ChangeAsync<T>(Func<T, IBridaVanConfig> change, PersistenceScope? scope = null, CancellationToken cancellationToken = default)
        where T : class, IBridaVanConfig
    {
        var section = _catalog.SectionOf(typeof(T));
        var before = PartJson(section, Get<T>());
        // Get<T> is read twice so the change callback gets its own copy of the current part, and
        // "before" is taken from a separate copy.
        var after = PartJson(section, change(Get<T>()));
        var (written, direct) = Written(section, before, after);

        // The target is picked from the fields being written, including the siblings that are
        // written again, so a record keeps the scope it was already stored at.
        var target = scope ?? TargetOf(section, written);
        // StoreFor runs before the written.Count check, so a disallowed scope or a secret outside
        // the user scope is refused even when nothing changed.
        var store = StoreFor(section, target, written);

        if (written.Count > 0)
        {
            // A changed field takes its new value; a sibling in its unit keeps the value stored for it.
            var stored = Current.Entries(source: ConfigSource.Stored).ToLookup(static e => e.Path, StringComparer.Ordinal);
            var values = new JsonObject();
            foreach (var field in written)
            {
                // A changed field takes its value from the edited part. A sibling only appears
                // because of its replace unit, so it is written back with its last stored value;
                // if no store holds it, its standing value is written.
                var value = direct.Contains(field)
                    ? JsonPath.Get(after, field.Segments)
                    : stored[field.Path].LastOrDefault()?.Value ?? JsonPath.Get(before, field.Segments);
                JsonPath.Set(values, field.Segments, value?.DeepClone());
            }

            var layer = new ConfigLayer(ConfigSource.Stored, values) { Scope = target };
            await store.UpdateAsync(c => ConfigEditor.Merge(c, layer, _time.GetUtcNow()), cancellationToken).ConfigureAwait(false);
            // The reload makes Current include the write, so the unresolved paths below are
            // computed against the new resolution.
            await LoadAsync(cancellationToken).ConfigureAwait(false);
        }

        // A path that a higher stored scope or a process source still wins is reported, so the
        // caller knows the write is stored but has no effect.
        var unresolved = written.Where(f => Outranks(Current.OriginOf(f.Path), target)).Select(static f => f.Path).ToList();
        return new ConfigChange<T>(Get<T>(), target, unresolved);
    }

    /// <summary>Removes a part's own entry in the store serving its scope; what it fell back to shows through.</summary>
    /// <param name="scope">Whose entry to remove, overriding the code.</param>
    /// <param name="cancellationToken">Cooperative cancellation.</param>
    /// <returns>The value the configuration resolves to now.</returns>
    /// <exception cref="ConfigScopeRefusedException">Where it is not one this section holds.</exception>
    public async Task<T> UnsetAsync<T>(PersistenceScope? scope = null, CancellationToken cancellationToken = default)
        where T : class, IBridaVanConfig
    {
        var section = _catalog.SectionOf(typeof(T));
        var part = PartJson(section, Get<T>());
        var fields = _catalog.FieldsOf(section.Key, [part]).ToList();
        var target = scope ?? TargetOf(section, fields);
        await StoreFor(section, target, []).UpdateAsync(c => ConfigEditor.Unset(c, [section.Key], _time.GetUtcNow()), cancellationToken).ConfigureAwait(false);
        await LoadAsync(cancellationToken).ConfigureAwait(false);
        return Get<T>();
    }

    /// <summary>Applies one batch of assignments and removals, landing each path in the store serving its scope.</summary>
    /// <param name="assignments">The values to set, as path and text.</param>
    /// <param name="unset">The subtrees to remove.</param>
    /// <param name="scope">Where to store it, overriding the code.</param>
    /// <param name="cancellationToken">Cooperative cancellation.</param>
    /// <returns>Where each write landed, and the paths a higher source still overrides.</returns>
    public async Task<ConfigWrite> SetAsync(
        IReadOnlyList<KeyValuePair<string, string>> assignments,
        IReadOnlyList<string> unset,
        PersistenceScope? scope = null,
        CancellationToken cancellationToken = default)
    {
        var now = _time.GetUtcNow();

        var standing = Current.Value;
        // With no assignments the standing value is reused as is, so the loop below finds no
        // changes and only the removals apply.
        var edited = assignments.Count == 0 ? standing : ConfigEditor.Set(standing, assignments, now);
        var beforeRaw = standing.ToRaw();
        var afterRaw = edited.ToRaw();
        var targets = new Dictionary<string, PersistenceScope>(StringComparer.Ordinal);
        var written = new List<(ConfigField Field, PersistenceScope Placed)>();
        // Each section gets its own target and store, so one batch can write to several scopes. A
        // refusal part way through leaves the earlier sections already written.
        foreach (var section in SectionsOf(assignments.Select(static a => a.Key)))
        {
            var (fields, _) = Written(section, beforeRaw, afterRaw);
            if (fields.Count == 0)
            {
                continue;
            }

            var target = scope ?? TargetOf(section, fields);
            var store = StoreFor(section, target, fields);
            var values = new JsonObject();
            foreach (var segments in fields.Select(static f => f.Segments))
            {
                // Every written field, siblings included, takes its value from the edited whole
                // configuration, which already carries each sibling's standing value.
                JsonPath.Set(values, segments, JsonPath.Get(afterRaw, segments)?.DeepClone());
            }

            var layer = new ConfigLayer(ConfigSource.Stored, values) { Scope = target };
            await store.UpdateAsync(c => ConfigEditor.Merge(c, layer, now), cancellationToken).ConfigureAwait(false);
            targets[section.Key] = target;
            written.AddRange(fields.Select(f => (f, target)));
        }

        foreach (var key in unset)
        {
            // Single is safe because SectionsOf returns one section per key, or throws
            // UnknownSettingException for a key in no section.
            var section = SectionsOf([key]).Single();
            var path = _catalog.Find(key)?.Path ?? key.Trim();
            // The fields are taken from the configuration before the edit, so the target follows
            // where the removed values were stored.
            var removed = _catalog.FieldsOf(section.Key, [beforeRaw]).Where(f => Under(f.Path, path)).ToList();
            var target = scope ?? TargetOf(section, removed);
            // No fields are passed, so a removal is never refused for being a secret, only for its
            // scope.
            await StoreFor(section, target, []).UpdateAsync(c => ConfigEditor.Unset(c, [path], now), cancellationToken).ConfigureAwait(false);
            // When a key is both assigned and removed, the removal's target is the one recorded.
            targets[key] = target;
        }

        // A single reload after all writes raises at most one Changed event for the batch.
        await LoadAsync(cancellationToken).ConfigureAwait(false);
        var unresolved = written.Where(w => Outranks(Current.OriginOf(w.Field.Path), w.Placed)).Select(static w => w.Field.Path).ToList();
        return new ConfigWrite(targets, unresolved);
    }

    /// <summary>The catalogued sections a batch of setting paths touches, each once: for each path, the longest section key holding it.</summary>
    private IEnumerable<ConfigSectionType> SectionsOf(IEnumerable<string> keys) => keys
        .Select(k => _catalog.Sections
            .Where(s => s.Scopes is not null && Under(_catalog.Find(k)?.Path ?? k.Trim(), s.Key))
            .MaxBy(s => s.Key.Length) ?? throw new UnknownSettingException(k.Trim()))
        .Distinct();

    /// <summary>Whether a path is a key or lies under it; whole segments, never text.</summary>
    private static bool Under(string path, string key) => string.Equals(path, key, StringComparison.Ordinal) || path.StartsWith(key + ".", StringComparison.Ordinal);

    private static JsonObject PartJson(ConfigSectionType section, IBridaVanConfig part)
    {
        var root = new JsonObject();
        ConfigJson.PlaceSection(root, section, part);
        return root;
    }

    /// <summary>The fields a change wrote: those whose value changed, plus the unchanged fields sharing a replace unit with them.</summary>
    private (List<ConfigField> Changed, HashSet<ConfigField> Direct) Written(ConfigSectionType section, JsonObject before, JsonObject after)
    {
        // Fields present in either the before or the after copy are listed, so both added and
        // removed fields count as changed. Fields that are not editable are never written.
        var fields = _catalog.FieldsOf(section.Key, [before, after]).Where(static f => f.Editable).ToList();
        var changed = fields
            .Where(f => !JsonNode.DeepEquals(
                JsonPath.Get(before, f.Segments),
                JsonPath.Get(after, f.Segments)))
            .ToHashSet();
        // Replace units are compared as dotted strings, because the lists would otherwise compare
        // by reference.
        var units = changed.Select(static f => f.ReplaceUnit)
            .OfType<IReadOnlyList<string>>()
            .Select(static u => string.Join('.', u))
            .ToHashSet(StringComparer.Ordinal);
        var siblings = fields
            .Where(f => !changed.Contains(f) && f.ReplaceUnit is { } u && units.Contains(string.Join('.', u)))
            .ToList();

        // A sibling is written again with its standing value, which a store cannot do for one the process supplies.
        if (siblings.FirstOrDefault(f => FromProcess(Current.SourceOf(f.Path))) is { } yielded)
        {
            throw new ConfigScopeRefusedException(
                string.Join('.', yielded.ReplaceUnit!),
                "a store",
                $"'{yielded.Path}' comes from {Current.OriginOf(yielded.Path)}, and a store cannot hold the record in part: change it there");
        }

        // Changed fields come first, so TargetOf prefers the scope of a field that actually
        // changed.
        return ([.. changed, .. siblings], changed);
    }

    /// <summary>Whether a source is neither a store nor the defaults.</summary>
    private static bool FromProcess(ConfigSource source) => source is not (ConfigSource.Stored or ConfigSource.Defaults);

    /// <summary>The stored scope the fields already come from, where the section allows it and a store serves it; else the section's default scope.</summary>
    private PersistenceScope TargetOf(ConfigSectionType section, IReadOnlyList<ConfigField> written)
    {
        // A section with no Scopes falls back to User here, but StoreFor then refuses it.
        var allowed = section.Scopes?.Allowed ?? [];

        // Only a stored origin at an allowed scope with a live store counts; a defaults origin
        // falls through to the section's default scope.
        return written.Select(f => Current.OriginOf(f.Path))
            .Where(o => o.Source == ConfigSource.Stored && o.Scope is { } s && allowed.Contains(s)
                && _stores.Any(st => st.Scope == s))
            .Select(static o => o.Scope)
            .FirstOrDefault()
            ?? section.Scopes?.Default ?? PersistenceScope.User;
    }

    /// <summary>The store that holds a section's record at a scope, refusing a scope the section does not allow.</summary>
    private IConfigStore StoreFor(ConfigSectionType section, PersistenceScope target, IReadOnlyList<ConfigField> written)
    {
        var scopes = section.Scopes ?? throw new ConfigScopeRefusedException(section.Key, Name(target), "it only groups other parts and holds no setting");
        if (!scopes.Allowed.Contains(target))
        {
            throw new ConfigScopeRefusedException(section.Key, Name(target), "it allows only " + string.Join(", ", scopes.Allowed.Select(Name)));
        }

        // Any scope other than User is refused when a secret is among the fields, so secrets stay
        // in the per-user store.
        if (target is not PersistenceScope.User && written.FirstOrDefault(static f => f.Secret) is { } secret)
        {
            throw new ConfigScopeRefusedException(section.Key, Name(target), $"'{secret.Path}' is a secret, which is kept for this OS user only (user)");
        }

        return _stores.FirstOrDefault(s => s.Scope == target)
            ?? throw new ConfigScopeRefusedException(section.Key, Name(target), "no store serves it here; this host has " + string.Join(", ", _stores.Select(static s => Name(s.Scope))));
    }

    /// <summary>Whether the source a value now reads from outranks a value written at a scope.</summary>
    private static bool Outranks(ConfigOrigin origin, PersistenceScope target) => origin.Source switch
    {
        ConfigSource.Stored when origin.Scope is { } s => ConfigPrecedence.Rank(s) > ConfigPrecedence.Rank(target),
        ConfigSource.Arguments or ConfigSource.UserEnvironment or ConfigSource.SystemEnvironment or ConfigSource.User => true,
        _ => false,
    };

    /// <summary>
    /// The scope name is camel-cased for messages, e.g. "User" becomes "user".
    /// </summary>
    private static string Name(PersistenceScope scope) => JsonNamingPolicy.CamelCase.ConvertName(scope.ToString());
}

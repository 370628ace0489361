namespace BridaVan.Operations.Run.Engine.Configuration;

using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Operations.Run.Engine.Secrets;
using BridaVan.Operations.Run.Engine.Tools;

/// <summary>
///     The project's opt-in tool set: <c>utils/tools.json</c>, per tool the switch plus its settings (provider
///     config — passwords ride as <c>{secret:…}</c> references, never inline). Absence means every Default tool
///     is on; an entry decides one tool explicitly (omitted keys keep the tool's declared defaults). A plain file,
///     user-editable, version-controlled.
/// </summary>
public sealed class ToolsConfig {
    public const string RelativePath = "utils/tools.json";
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new ToolSettingConverter(), new SecretRefDictionaryConverter() },
    };

    /// <summary>
    ///     Rename bridge: retired id → new id (still loadable, the entry is rewritten under the new id);
    ///     a null target means the tool no longer exists — its entry is dropped with one notice, no crash
    ///     (empty while no rename is pending).
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string?> IdMigrations =
        new Dictionary<string, string?>();

    /// <summary>Every decided tool, by id. Undecided tools fall back to their declared tier.</summary>
    public IReadOnlyDictionary<string, ToolSetting> Tools { get; init; } = new Dictionary<string, ToolSetting>();

    /// <summary>Notices for the caller — nothing printed here.</summary>
    public IReadOnlyList<string> Notices { get; init; } = [];

    /// <summary>Whether <paramref name="id" /> is effectively on: the entry decides, else the declared tier default.</summary>
    public bool IsEnabled(string id, ToolKind kind) => this.Tools.TryGetValue(id, out var setting)
        ? setting.Enabled
        : kind == ToolKind.Default;

    /// <summary>Whether <paramref name="id" /> carries an explicit entry (any shape, incl. the off entry).</summary>
    public bool IsDecided(string id) => this.Tools.ContainsKey(id);

    /// <summary>
    ///     If this <c>utils/tools.json</c> carries no notice and leaves <paramref name="id" /> undecided, write the
    ///     entry (<see cref="ToolSetting.On" />) and return true; otherwise false — a notice-carrying or
    ///     explicitly-declared config is never silently altered. Re-invocation changes nothing (the entry is then
    ///     decided).
    /// </summary>
    public static bool EnableUnlessDecided(string projectRoot, string id) {
        // Loads through the full migration path, so a pending rename or legacy script entry may
        // already be rewritten to disk before this check runs.
        var current = ToolsConfig.Load(projectRoot);
        // A notice means the file was corrupt or an entry was dropped; writing now would overwrite
        // what the user has, so the call refuses instead.
        if (current.Notices.Count > 0 || current.IsDecided(id)) return false;
        current.With(id, ToolSetting.On).Save(projectRoot);
        return true;
    }

    /// <summary>The decided config map for <paramref name="id" /> (never null).</summary>
    public IReadOnlyDictionary<string, string> ConfigOf(string id) =>
        this.Tools.TryGetValue(id, out var setting) ? setting.Config : new Dictionary<string, string>();

    /// <summary>
    ///     Load from <c>utils/tools.json</c>. Absence yields an empty config with no notice. A corrupt file loads
    ///     as tier defaults carrying exactly one notice — never a crash.
    /// </summary>
    public static ToolsConfig Load(string projectRoot,
        IReadOnlyDictionary<string, string?>? idMigrations = null) {
        var renames = idMigrations ?? ToolsConfig.IdMigrations;
        var path = ToolsConfig.PathOf(projectRoot);
        if (!File.Exists(path)) return new ToolsConfig();
        FileDto? file;
        try {
            // Only JsonException is caught; an unreadable file (IOException, access denied) still
            // throws to the caller.
            file = JsonSerializer.Deserialize<FileDto>(File.ReadAllText(path), ToolsConfig.JsonOptions);
        } catch (JsonException) {
            return new ToolsConfig
                { Notices = [$"{ToolsConfig.RelativePath} is not valid JSON — using tier defaults."] };
        }

        // A file holding just "null" or an object without "tools" deserializes to null here and
        // loads like an absent file, with no notice.
        var raw = file?.Tools;
        if (raw == null) return new ToolsConfig();
        var loaded = new Dictionary<string, ToolSetting>();
        var notices = new List<string>();
        var migrated = false;
        // Two source ids that map to the same canonical id collide; the later one in file order
        // wins silently.
        foreach (var (id, setting) in raw) {
            // A retired id still loads: its settings move under the new id, the disk file is rewritten at the end.
            var canonical = id;
            if (renames.TryGetValue(id, out var target)) {
                migrated = true;
                // A dropped tool still sets migrated, so the file is rewritten without the entry
                // and the notice appears only on this one load.
                if (target == null) {
                    notices.Add($"Tool '{id}' no longer exists — its entry was removed from {ToolsConfig.RelativePath}.");
                    continue;
                }
                canonical = target;
            }
            // Null comes from a value the converter skips (a number, string or null); that entry
            // is dropped from memory and vanishes on the next save.
            if (setting != null) loaded[canonical] = setting;
        }
        // Runs after renames so it sees the entry under its canonical id.
        migrated |= ToolsConfig.MigrateShellScriptConfig(loaded);
        var config = new ToolsConfig { Tools = loaded, Notices = notices };
        if (migrated)
            try {
                // Saving rewrites the whole file in canonical form: ids and config keys get
                // sorted, and any entry that loaded as null is lost.
                config.Save(projectRoot);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                // A read-only project keeps the in-memory migration for this run.
            }
        return config;
    }

    /// <summary>
    ///     A legacy <c>shell_script</c> entry's single implicit-name script becomes the one entry of the
    ///     <c>scripts</c> list. Only when no list exists yet; the caller rewrites the file afterwards.
    /// </summary>
    private static bool MigrateShellScriptConfig(Dictionary<string, ToolSetting> tools) {
        if (!tools.TryGetValue("shell_script", out var setting)) return false;
        var config = setting.Config;
        var scriptPath = config.GetValueOrDefault("scriptPath");
        // An existing non-blank "scripts" list wins; the legacy keys are then left untouched
        // rather than merged.
        if (string.IsNullOrWhiteSpace(scriptPath) || !string.IsNullOrWhiteSpace(config.GetValueOrDefault("scripts")))
            return false;
        var migratedConfig = new Dictionary<string, string>(
            config.Where(kv => kv.Key is not ("toolName" or "scriptPath" or "description")));
        var implicitName = config.GetValueOrDefault("toolName");
        migratedConfig["scripts"] = ShellScriptEntries.Serialize([
            new ShellScriptEntry(implicitName != null && implicitName.Length > 0 ? implicitName : "shell_script",
                scriptPath, config.GetValueOrDefault("description"))
        ]);
        tools["shell_script"] = setting with { Config = migratedConfig };
        return true;
    }

    /// <summary>Write <c>utils/tools.json</c> with the tools sorted by id.</summary>
    public void Save(string projectRoot) {
        var sorted = new Dictionary<string, ToolSetting>();
        // Ordinal ordering keeps the output independent of culture, so repeated saves of the same
        // settings produce identical files.
        foreach (var (id, setting) in this.Tools.OrderBy(t => t.Key, StringComparer.Ordinal)) sorted[id] = setting;
        var path = ToolsConfig.PathOf(projectRoot);
        var dir = Path.GetDirectoryName(path);
        Directory.CreateDirectory(dir!);
        File.WriteAllText(path, JsonSerializer.Serialize(new FileDto(sorted), ToolsConfig.JsonOptions));
    }

    /// <summary>A copy with <paramref name="id" /> decided to <paramref name="setting" />; null clears the decision.</summary>
    public ToolsConfig With(string id, ToolSetting? setting) {
        var updated = new Dictionary<string, ToolSetting>(this.Tools);
        if (setting == null) updated.Remove(id);
        else updated[id] = setting;
        // Notices carry over, so a copy of a notice-carrying config still reports them.
        return new ToolsConfig { Tools = updated, Notices = this.Notices };
    }

    private static string PathOf(string projectRoot) => Path.Combine(projectRoot, "utils", "tools.json");


    private sealed record FileDto(Dictionary<string, ToolSetting> Tools);


    /// <summary>
    ///     Reads both authoring shapes — a bare <c>true</c>/<c>false</c> (all defaults) or the object form — and
    ///     writes the canonical form back: a config-free tool stays a bare toggle, settings force the object form
    ///     (with sorted keys, so the write is deterministic).
    /// </summary>
    private sealed class ToolSettingConverter : JsonConverter<ToolSetting?> {
        public override ToolSetting? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
            switch (reader.TokenType) {
                case JsonTokenType.StartObject: {
                    var dto = JsonSerializer.Deserialize<SettingDto>(ref reader, options);
                    // An object without "enabled" counts as on: {"config":{…}} alone enables the
                    // tool.
                    return new ToolSetting(dto?.Enabled ?? true, dto?.Config ?? new Dictionary<string, string>());
                }
                case JsonTokenType.True:
                case JsonTokenType.False:
                    return reader.GetBoolean() ? ToolSetting.On : ToolSetting.Off;
                default:
                    // Skip consumes the whole unexpected value, including nested arrays, so the
                    // reader stays positioned for the next property.
                    reader.Skip();
                    return null;
            }
        }

        public override void Write(Utf8JsonWriter writer, ToolSetting? value, JsonSerializerOptions options) {
            if (value == null) {
                writer.WriteNullValue();
                return;
            }

            // A tool without settings is written as a bare true/false, which reads back to the
            // same ToolSetting.On or Off.
            if (value.Config.Count == 0) {
                writer.WriteBooleanValue(value.Enabled);
                return;
            }

            var sorted = new Dictionary<string, string>();
            foreach (var (k, v) in value.Config.OrderBy(c => c.Key, StringComparer.Ordinal)) sorted[k] = v;
            // Serializes through the same options, so CamelCase naming applies and
            // secret-reference handling for the config map is applied by
            // SecretRefDictionaryConverter.
            JsonSerializer.Serialize(writer, new SettingDto(value.Enabled, sorted), options);
        }

        /// <summary>
        /// Nullable Enabled tells an omitted "enabled" apart from an explicit false on read.
        /// </summary>
        private sealed record SettingDto(bool? Enabled, Dictionary<string, string> Config);
    }
}

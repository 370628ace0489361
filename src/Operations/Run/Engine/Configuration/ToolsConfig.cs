using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Operations.Run.Engine.Tools;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// Reads and writes <c>utils/tools.json</c>. A tool's own entry wins; otherwise the Default tier is enabled.
/// </summary>
public sealed class ToolsConfig
{
    /// <summary>The file, relative to the project root.</summary>
    public const string RelativePath = "utils/tools.json";

    /// <summary>Indented camel-case JSON.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new ToolSettingConverter(), new SecretRefDictionaryConverter() }
    };

    /// <summary>Retired tool id → its replacement, or <c>null</c> when the tool was removed with
    /// nothing taking its place. The loader rewrites entries under the new ids and drops the
    /// removed ones with a notice in <see cref="Notices"/>.</summary>
    internal static readonly IReadOnlyDictionary<string, string?> IdMigrations = new Dictionary<string, string?>();

    /// <summary>Per-tool settings keyed by tool id.</summary>
    public IReadOnlyDictionary<string, ToolSetting> Tools { get; init; } = new Dictionary<string, ToolSetting>();

    /// <summary>Problems found while loading the file.</summary>
    public IReadOnlyList<string> Notices { get; init; } = Array.Empty<string>();

    /// <summary>Whether <paramref name="id"/> is enabled: its own style when set, else the tier minimum.</summary>
    public bool IsEnabled(string id, ToolKind kind)
    {
        // An entry's own Enabled flag wins even when it is false, so an explicit false turns off a
        // Default-tier tool; with no entry only Default is on.
        return Tools.TryGetValue(id, out var setting) ? setting.Enabled : kind == ToolKind.Default;
    }

    /// <summary>Whether a project configured this tool at all.</summary>
    public bool IsDecided(string id)
    {
        // Any entry counts as a decision, whether it enables or disables the tool, so an explicit
        // false is respected later.
        return Tools.ContainsKey(id);
    }

    /// <summary>
    /// Enables a tool the operator has never decided on, and records it. Once a value is on disk
    /// it is never overwritten. Skipped while loading reported <see cref="Notices"/>.
    /// </summary>
    /// <returns><see langword="true"/> when the entry was written.</returns>
    public static bool EnableUnlessDecided(string projectRoot, string id)
    {
        var config = Load(projectRoot);
        // Notices mean the file was unreadable or held removed ids; writing now would replace the
        // operator's file with a partial one, so nothing is written.
        if (config.Notices.Count > 0 || config.IsDecided(id))
        {
            return false;
        }
        // Load may already have rewritten migrated ids, so this save persists those together with
        // the new entry.
        config.With(id, ToolSetting.On).Save(projectRoot);
        return true;
    }

    /// <summary>Config overrides recorded for <paramref name="id"/>, or an empty mapping.</summary>
    public IReadOnlyDictionary<string, string> ConfigOf(string id)
    {
        // A fresh empty mapping is returned for unknown ids, so callers can look up keys without a
        // null check.
        return Tools.TryGetValue(id, out var setting) ? setting.Config : new Dictionary<string, string>();
    }

    /// <summary>
    /// Loads the file, returning an empty config when it does not exist. A file that is not
    /// valid JSON yields the tier defaults and a notice.
    /// </summary>
    /// <param name="idMigrations">Retired ids → replacement; defaults to <see cref="IdMigrations"/>.</param>
    public static ToolsConfig Load(string projectRoot, IReadOnlyDictionary<string, string?>? idMigrations = null)
    {
        var migrations = idMigrations ?? IdMigrations;
        var path = PathOf(projectRoot);
        if (!File.Exists(path))
        {
            // A missing file is not an error: no notices, no tools, and every lookup falls back to
            // the tier rule.
            return new ToolsConfig();
        }
        var raw = File.ReadAllText(path);
        FileDto? dto;
        try
        {
            dto = JsonSerializer.Deserialize<FileDto>(raw, JsonOptions);
        }
        catch (JsonException)
        {
            // The broken file is left untouched on disk, since nothing marks it as migrated, so
            // the operator's text survives for repair.
            return new ToolsConfig
            {
                Notices = new[] { $"{RelativePath} is not valid JSON — using tier defaults." }
            };
        }
        var read = dto?.Tools;
        if (read is null)
        {
            // A document with no tools key, or a literal null, is read as empty rather than
            // failing.
            return new ToolsConfig();
        }
        var tools = new Dictionary<string, ToolSetting>();
        var notices = new List<string>();
        var migrated = false;
        foreach (var (id, setting) in read)
        {
            if (!migrations.TryGetValue(id, out var replacement))
            {
                // Null settings come from entries the converter skipped, such as numbers or
                // strings; leaving them out drops them on the next save.
                if (setting is not null)
                {
                    tools[id] = setting;
                }
                continue;
            }
            // Any retired id forces a rewrite, even a removed one, so it disappears from the file.
            migrated = true;
            if (replacement is null)
            {
                // Removed tools are reported and dropped; because this adds a notice,
                // EnableUnlessDecided will not write during this load.
                notices.Add($"Tool '{id}' no longer exists — its entry was removed from {RelativePath}.");
                continue;
            }
            if (setting is not null)
            {
                // When both the old and the new id are present, whichever comes later in the file
                // wins, because both write the same key.
                tools[replacement] = setting;
            }
        }
        // The script reshape runs after id migration, so an entry that was moved onto shell_script
        // is reshaped as well.
        migrated |= MigrateShellScriptConfig(tools);
        var config = new ToolsConfig { Tools = tools, Notices = notices };

        // Rewriting is private bookkeeping: no notice, tolerated when the file is out of reach.
        if (migrated)
        {
            try
            {
                // Rewriting only happens when something changed, so an ordinary load never touches
                // the file.
                config.Save(projectRoot);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Unwritable this run; the migrated entries are still used.
            }
        }

        return config;
    }

    /// <summary>
    /// Reshapes a <c>shell_script</c> entry's single <c>toolName</c>, <c>scriptPath</c> and
    /// <c>description</c> into the <c>scripts</c> form, so what the operator wrote on disk is not
    /// lost. Returns whether the entry changed.
    /// </summary>
    private static bool MigrateShellScriptConfig(Dictionary<string, ToolSetting> tools)
    {
        if (!tools.TryGetValue("shell_script", out var setting))
        {
            return false;
        }
        var config = setting.Config;
        var scriptPath = config.GetValueOrDefault("scriptPath");
        // Nothing happens when there is no script path or when scripts is already filled, so the
        // reshape runs once and never overwrites an existing list.
        if (string.IsNullOrWhiteSpace(scriptPath) || !string.IsNullOrWhiteSpace(config.GetValueOrDefault("scripts")))
        {
            return false;
        }
        // The three old keys are dropped and every other option is kept unchanged.
        var rest = config.Where(pair => pair.Key != "toolName" && pair.Key != "scriptPath" && pair.Key != "description")
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        rest["scripts"] = ShellScriptEntries.Serialize(
            [new ShellScriptEntry(config.GetValueOrDefault("toolName") is { Length: > 0 } name ? name : "shell_script",
                scriptPath, config.GetValueOrDefault("description"))]);
        // A with-expression keeps Enabled as it was and swaps in only the new config.
        tools["shell_script"] = setting with { Config = rest };
        return true;
    }

    /// <summary>Writes the file as UTF-8 JSON, creating <c>utils/</c> when missing.</summary>
    public void Save(string projectRoot)
    {
        var path = PathOf(projectRoot);
        // Path.Combine with a file name always has a parent directory here, so the null-forgiving
        // operator holds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Ordinal key order keeps the bytes stable across saves.
        var ordered = new Dictionary<string, ToolSetting>();
        foreach (var (id, setting) in Tools.OrderBy(t => t.Key, StringComparer.Ordinal))
        {
            ordered[id] = setting;
        }
        // UTF-8 is written without a BOM.
        File.WriteAllText(path, JsonSerializer.Serialize(new FileDto(ordered), JsonOptions), new UTF8Encoding(false));
    }

    /// <summary>This config with one tool's setting replaced, or removed when <paramref name="setting"/> is <see langword="null"/>.</summary>
    public ToolsConfig With(string id, ToolSetting? setting)
    {
        // The dictionary is copied so the current instance stays unchanged; notices carry over to
        // the result.
        var next = new Dictionary<string, ToolSetting>(Tools);
        if (setting is null)
        {
            next.Remove(id);
        }
        else
        {
            next[id] = setting;
        }
        return new ToolsConfig { Tools = next, Notices = Notices };
    }

    private static string PathOf(string projectRoot)
    {
        return Path.Combine(projectRoot, "utils", "tools.json");
    }

    /// <summary>The file's shape: the tool entries under <c>tools</c>.</summary>
    private sealed record FileDto(Dictionary<string, ToolSetting>? Tools);

    /// <summary>
    /// Reads an entry written as a bare <c>true</c>/<c>false</c> or as an object with
    /// <c>enabled</c> and <c>config</c>; writes the bare form when there is no config.
    /// </summary>
    private sealed class ToolSettingConverter : JsonConverter<ToolSetting>
    {
        public override ToolSetting? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.StartObject:
                    var dto = JsonSerializer.Deserialize<SettingDto>(ref reader, options);
                    // An object that omits enabled counts as enabled, so giving only a config
                    // turns the tool on.
                    return new ToolSetting(dto?.Enabled ?? true, dto?.Config ?? new Dictionary<string, string>());
                case JsonTokenType.True:
                case JsonTokenType.False:
                    return reader.GetBoolean() ? ToolSetting.On : ToolSetting.Off;
                default:
                    // Other token kinds are skipped whole, including nested arrays, so the reader
                    // stays aligned for the next entry.
                    reader.Skip();
                    return null;
            }
        }

        public override void Write(Utf8JsonWriter writer, ToolSetting value, JsonSerializerOptions options)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            // A tool with no options is written as a bare boolean, so toggling a tool keeps the
            // file compact.
            if (value.Config.Count == 0)
            {
                writer.WriteBooleanValue(value.Enabled);
                return;
            }
            // Ordinal key order keeps the bytes stable across saves.
            var config = new Dictionary<string, string>();
            foreach (var (key, item) in value.Config.OrderBy(c => c.Key, StringComparer.Ordinal))
            {
                config[key] = item;
            }
            JsonSerializer.Serialize(writer, new SettingDto(value.Enabled, config), options);
        }

        /// <summary>
        /// Enabled is nullable so a missing key can be told apart from an explicit false.
        /// </summary>
        private sealed record SettingDto(bool? Enabled, Dictionary<string, string>? Config);
    }
}

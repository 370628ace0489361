using System.Text.Json;
using System.Text.Json.Serialization;

using BridaVan.Caching;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// How a run reuses the recorded cache: whether caching is on, how fast it replays, how strict the visual check is,
/// and how it writes the cache.
/// </summary>
public sealed record CachingConfig
{
    /// <summary>Where this config lives, relative to the project root.</summary>
    public const string RelativePath = "utils/caching.json";

    /// <summary>Default pause after a cached action replays.</summary>
    public const double DefaultDelaySeconds = 1d;

    /// <summary>Default visual-validation threshold.</summary>
    public const int DefaultVisualThreshold = 10;

    /// <summary>Default visual-validation region size.</summary>
    public const int DefaultVisualRegionSize = 100;

    /// <summary>The largest delay that still works.</summary>
    public const double MaxDelaySeconds = 30d;

    /// <summary>The largest visual-validation threshold that still works.</summary>
    public const int MaxVisualThreshold = 64;

    /// <summary>The largest visual-validation region size that still works.</summary>
    public const int MaxVisualRegionSize = 1000;

    /// <summary>Perceptual hash — the default.</summary>
    public const string VisualMethodPhash = "phash";

    /// <summary>Average hash.</summary>
    public const string VisualMethodAhash = "ahash";

    /// <summary>No visual validation at all.</summary>
    public const string VisualMethodNone = "none";

    /// <summary>The LLM revalidates a cached step's parameters.</summary>
    public const string ParameterStrategyLlm = "llm";

    /// <summary>Reuse the cached parameters as they are, with no model call.</summary>
    public const string ParameterStrategyPreset = "preset";

    /// <summary>
    /// The folder the cache lives in, under the project root, unless another cache folder is given.
    /// </summary>
    public const string CacheFolderName = ".bridavan_cache";

    /// <summary>Whether cached steps are reused.</summary>
    public bool Enabled { get; init; }

    /// <summary>Pause after a cached action replays, in seconds.</summary>
    public double DelaySeconds { get; init; } = DefaultDelaySeconds;

    /// <summary>Whether the visual check before a cached step is skipped.</summary>
    public bool SkipVisualValidation { get; init; }

    /// <summary>How far the screen may differ from the recording.</summary>
    public int VisualThreshold { get; init; } = DefaultVisualThreshold;

    /// <summary>Size of the region compared by the visual check, in pixels.</summary>
    public int VisualRegionSize { get; init; } = DefaultVisualRegionSize;

    /// <summary>The hash the visual check uses.</summary>
    public string VisualMethod { get; init; } = VisualMethodPhash;

    /// <summary>How a cached step's parameters are identified.</summary>
    public string ParameterStrategy { get; init; } = ParameterStrategyLlm;

    /// <summary>
    /// The camelCase naming makes the file's keys match the setting names, such as "delaySeconds".
    /// Null fields are left out when writing.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Sets <see cref="Enabled"/>.</summary>
    public const string EnabledSetting = "enabled";

    /// <summary>Sets <see cref="DelaySeconds"/>.</summary>
    public const string DelaySecondsSetting = "delaySeconds";

    /// <summary>Sets <see cref="SkipVisualValidation"/>.</summary>
    public const string SkipVisualValidationSetting = "skipVisualValidation";

    /// <summary>Sets <see cref="VisualThreshold"/>.</summary>
    public const string VisualThresholdSetting = "visualThreshold";

    /// <summary>Sets <see cref="VisualRegionSize"/>.</summary>
    public const string VisualRegionSizeSetting = "visualRegionSize";

    /// <summary>Sets <see cref="VisualMethod"/>.</summary>
    public const string VisualMethodSetting = "visualMethod";

    /// <summary>Sets <see cref="ParameterStrategy"/>.</summary>
    public const string ParameterStrategySetting = "parameterStrategy";

    /// <summary>The settings <see cref="TryWith"/> accepts, in the file's order.</summary>
    public static IReadOnlyList<string> SettingNames { get; } =
    [
        DelaySecondsSetting,
        SkipVisualValidationSetting,
        VisualThresholdSetting,
        VisualRegionSizeSetting,
        VisualMethodSetting,
        ParameterStrategySetting
    ];

    /// <summary>A number, spelled the way the file is written — `0.8`, not `0,8` under a comma-decimal culture.</summary>
    static readonly System.Globalization.CultureInfo Number = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Each setter returns null when the value does not parse or is out of range, and TryWith turns
    /// that null into an error. The ranges must match the ones FromFile applies on load. There is
    /// no "enabled" entry, so TryWith rejects that name as unknown. Keys match case-insensitively,
    /// so "DELAYSECONDS" finds the delay setter.
    /// </summary>
    static readonly Dictionary<string, Func<CachingConfig, string, CachingConfig?>> Setters = new(StringComparer.OrdinalIgnoreCase)
    {
        [DelaySecondsSetting] = (cachingConfig, value) =>
            double.TryParse(value, System.Globalization.NumberStyles.Float, Number, out double seconds) &&
                seconds >= 0 && seconds <= MaxDelaySeconds
                ? cachingConfig with { DelaySeconds = seconds }
                : null,
        [SkipVisualValidationSetting] = (cachingConfig, value) =>
            bool.TryParse(value, out bool skip)
                ? cachingConfig with { SkipVisualValidation = skip }
                : null,
        [VisualThresholdSetting] = (cachingConfig, value) =>
            int.TryParse(value, Number, out int threshold) && threshold >= 0 && threshold <= MaxVisualThreshold
                ? cachingConfig with { VisualThreshold = threshold }
                : null,
        [VisualRegionSizeSetting] = (cachingConfig, value) =>
            int.TryParse(value, Number, out int size) && size is >= 1 and <= MaxVisualRegionSize
                ? cachingConfig with { VisualRegionSize = size }
                : null,
        [VisualMethodSetting] = (cachingConfig, value) => Pick(value, [VisualMethodPhash, VisualMethodAhash, VisualMethodNone]) is { } picked
            ? cachingConfig with { VisualMethod = picked }
            : null,
        [ParameterStrategySetting] = (cachingConfig, value) => Pick(value, [ParameterStrategyLlm, ParameterStrategyPreset]) is { } picked
            ? cachingConfig with { ParameterStrategy = picked }
            : null
    };

    /// <summary>What a setting accepts when a value is rejected — so the error says why, not just what went wrong.</summary>
    static readonly Dictionary<string, string> Accepted = new(StringComparer.OrdinalIgnoreCase)
    {
        [DelaySecondsSetting] = $"seconds from 0 to {MaxDelaySeconds.ToString(Number)}",
        [SkipVisualValidationSetting] = "true or false",
        [VisualThresholdSetting] = $"a whole number from 0 to {MaxVisualThreshold}",
        [VisualRegionSizeSetting] = $"pixels from 1 to {MaxVisualRegionSize}",
        [VisualMethodSetting] = $"{VisualMethodPhash}, {VisualMethodAhash} or {VisualMethodNone}",
        [ParameterStrategySetting] = $"{ParameterStrategyLlm} or {ParameterStrategyPreset}"
    };

    /// <summary>Reads the caching settings for a project. Fields out of range fall back to the default and the rest are kept.</summary>
    public static CachingConfig Load(string projectRoot)
    {
        string path = PathOf(projectRoot);
        if (!File.Exists(path))
        {
            // With no file, caching stays off because Enabled defaults to false.
            return new CachingConfig();
        }

        try
        {
            // A file holding only the literal null deserializes to a null dto, and FromFile then
            // gives all defaults. Only JsonException is caught, so read errors still propagate.
            return FromFile(JsonSerializer.Deserialize<FileDto>(File.ReadAllText(path), JsonOptions));
        }
        catch (JsonException)
        {
            // A hand-edited file with a syntax error must not keep a run from starting; the defaults still work.
            return new CachingConfig();
        }
    }

    /// <summary>
    /// Each field is checked on its own, so one bad value does not discard the others.
    /// </summary>
    static CachingConfig FromFile(FileDto? dto) => new()
    {
        Enabled = dto?.Enabled ?? false,
        DelaySeconds = Within(dto?.DelaySeconds, 0, MaxDelaySeconds, DefaultDelaySeconds),
        SkipVisualValidation = dto?.SkipVisualValidation ?? false,
        VisualThreshold = Within(dto?.VisualThreshold, 0, MaxVisualThreshold, DefaultVisualThreshold),
        VisualRegionSize = Within(dto?.VisualRegionSize, 1, MaxVisualRegionSize, DefaultVisualRegionSize),
        VisualMethod = Choice(dto?.VisualMethod, [VisualMethodPhash, VisualMethodAhash, VisualMethodNone], VisualMethodPhash),
        ParameterStrategy = Choice(dto?.ParameterStrategy, [ParameterStrategyLlm, ParameterStrategyPreset], ParameterStrategyLlm)
    };

    /// <summary>
    /// A null, out-of-range or NaN value gets the fallback, because NaN fails both comparisons. For
    /// example, a stored delay of 45 loads as 1 second.
    /// </summary>
    static double Within(double? stored, double minimum, double maximum, double fallback) =>
        stored is double seconds && seconds >= minimum && seconds <= maximum ? seconds : fallback;

    static int Within(int? stored, int minimum, int maximum, int fallback) =>
        stored is int value && value >= minimum && value <= maximum ? value : fallback;

    /// <summary>Writes the settings to a project, creating the utils folder if needed.</summary>
    public void Save(string projectRoot)
    {
        // Enabled is written too, even though TryWith cannot change it.
        var dto = new FileDto(Enabled, DelaySeconds, SkipVisualValidation, VisualThreshold, VisualRegionSize, VisualMethod, ParameterStrategy);
        var path = PathOf(projectRoot);
        // The path always ends in utils/caching.json, so the directory name is never null.
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(dto, JsonOptions));
    }

    /// <summary>
    /// The stored spelling is lowercased because ToCachingOptions compares it with exact equality.
    /// For example, "PHash" in the file becomes "phash" and still maps to Phash. An unknown or
    /// missing value gets the fallback.
    /// </summary>
    static string Choice(string? stored, string[] allowed, string fallback) =>
        stored is { } value && Array.Exists(allowed, a => string.Equals(a, value, StringComparison.OrdinalIgnoreCase))
            ? value.ToLowerInvariant()
            : fallback;

    /// <summary>
    /// A copy with one setting changed. False — with the reason — is an unknown setting or a value the engine cannot work with.
    /// </summary>
    /// <remarks>
    /// `enabled` is not among the settings accepted here.
    /// </remarks>
    public bool TryWith(string name, string value, out CachingConfig updated, out string? error)
    {
        // On failure, the out value is still assigned, and it is the unchanged config.
        updated = this;
        if (!Setters.TryGetValue(name, out var set))
        {
            error = $"Unknown caching setting '{name}'. Use one of: {string.Join(", ", SettingNames)}.";
            return false;
        }

        // The setter builds a new record with `with`, so this instance is never modified.
        var changed = set(this, value);
        if (changed is null)
        {
            // This echoes the canonical spelling of the name the user typed. Every key in Setters
            // must also appear in SettingNames and Accepted, or First and the indexer throw here.
            error = $"{SettingNames.First(n => n.Equals(name, StringComparison.OrdinalIgnoreCase))} expects {Accepted[name]}, got '{value}'.";
            return false;
        }
        updated = changed;
        error = null;
        return true;
    }

    /// <summary>
    /// This returns the matching entry from the allowed list, which is already lowercase, or null
    /// when nothing matches. A null result makes the setter reject the value.
    /// </summary>
    static string? Pick(string value, string[] allowed) =>
        Array.Find(allowed, a => string.Equals(a, value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The caching settings as the runtime takes them, or <c>null</c> when caching is off.
    /// </summary>
    public CachingOptions? ToCachingOptions(string projectRoot, string? cacheDir = null) => Enabled
        ? new CachingOptions
        {
            Strategy = CachingStrategy.CacheAndRepeat,
            // The given folder when there is one; else the project's.
            CacheDir = cacheDir ?? Path.Combine(projectRoot, CacheFolderName),
            Execution = new CacheExecutionOptions
            {
                DelayTimeBetweenActions = TimeSpan.FromSeconds(DelaySeconds),
                SkipVisualValidation = SkipVisualValidation,
                VisualValidationThreshold = VisualThreshold
            },
            Writing = new CacheWritingOptions
            {
                // How the parameters are identified: "preset" reuses them as they are, "llm" revalidates them.
                ParameterIdentificationStrategy = ParameterStrategy == ParameterStrategyPreset
                    ? ParameterIdentificationStrategy.Preset
                    : ParameterIdentificationStrategy.Llm,
                VisualVerificationMethod = VisualMethod switch
                {
                    VisualMethodAhash => VisualValidationMethod.Ahash,
                    VisualMethodNone => VisualValidationMethod.None,
                    _ => VisualValidationMethod.Phash
                },
                VisualValidationRegionSize = VisualRegionSize
            }
        }
        : null;

    /// <summary>
    /// This must stay in step with RelativePath.
    /// </summary>
    static string PathOf(string projectRoot) => Path.Combine(projectRoot, "utils", "caching.json");

    /// <summary>Defaults when the file is missing or malformed.</summary>
    public CachingConfig() { }

    /// <summary>What the file holds; every field optional so a missing or out-of-range one falls back to its default.</summary>
    private sealed record FileDto(
        bool? Enabled,
        double? DelaySeconds,
        bool? SkipVisualValidation,
        int? VisualThreshold,
        int? VisualRegionSize,
        string? VisualMethod,
        string? ParameterStrategy);
}

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Caching;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// The project's action-cache settings (<c>utils/caching.json</c>). A missing
/// or unreadable file yields the defaults, with caching off; a stored value
/// outside its range is replaced by its default.
/// </summary>
public sealed partial record CachingConfig
{
    /// <summary>Where the caching settings live inside a project.</summary>
    public const string RelativePath = "utils/caching.json";

    /// <summary>
    /// A value read from the file that is outside its range falls back to one of these defaults, so
    /// each default must itself lie within its range.
    /// </summary>
    public const double DefaultDelaySeconds = 1.0;
    public const int DefaultVisualThreshold = 10;
    public const int DefaultVisualRegionSize = 100;
    /// <summary>
    /// The upper bounds are shared by the file loader, the settings-page setters, Clamp and the
    /// Accepted text; changing one here changes all four together.
    /// </summary>
    public const double MaxDelaySeconds = 30;
    public const int MaxVisualThreshold = 64;
    public const int MaxVisualRegionSize = 1000;

    /// <summary>
    /// These strings are stored in the file as written, so renaming one makes existing files fall
    /// back to the default on load.
    /// </summary>
    public const string VisualMethodPhash = "phash";
    public const string VisualMethodAhash = "ahash";
    public const string VisualMethodNone = "none";
    public const string ParameterStrategyLlm = "llm";
    public const string ParameterStrategyPreset = "preset";

    public bool Enabled { get; init; }
    public double DelaySeconds { get; init; } = DefaultDelaySeconds;
    public bool SkipVisualValidation { get; init; }
    public int VisualThreshold { get; init; } = DefaultVisualThreshold;
    public int VisualRegionSize { get; init; } = DefaultVisualRegionSize;
    public string VisualMethod { get; init; } = VisualMethodPhash;
    public string ParameterStrategy { get; init; } = ParameterStrategyLlm;

    // The names of the settings as they appear in the file and on the settings page.
    public const string DelaySecondsName = "delaySeconds";
    public const string SkipVisualValidationName = "skipVisualValidation";
    public const string VisualThresholdName = "visualThreshold";
    public const string VisualRegionSizeName = "visualRegionSize";
    public const string VisualMethodName = "visualMethod";
    public const string ParameterStrategyName = "parameterStrategy";

    /// <summary>The cache folder inside a project, used unless a cache
    /// directory is given.</summary>
    public const string CacheFolderName = ".bridavan_cache";

    /// <summary>
    /// Camel case makes the file's keys match the setting-name constants, so "delaySeconds" in the
    /// file and on the settings page refer to the same value.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Never throws for a missing file, malformed JSON or a literal null document; each of those
    /// yields the defaults with caching off.
    /// </summary>
    public static CachingConfig Load(string projectRoot)
    {
        var path = PathOf(projectRoot);
        if (!File.Exists(path))
            return new CachingConfig();

        try
        {
            // A file holding just "null" deserializes to null and is treated like a missing file.
            return JsonSerializer.Deserialize<FileDto>(File.ReadAllText(path), JsonOptions) is { } dto
                ? FromFile(dto)
                : new CachingConfig();
        }
        catch (JsonException)
        {
            return new CachingConfig();
        }
    }

    /// <summary>Keeps only a valid stored value; anything else is a default.</summary>
    private static CachingConfig FromFile(FileDto dto) => new()
    {
        Enabled = dto.Enabled ?? false,
        DelaySeconds = Within(dto.DelaySeconds, 0, MaxDelaySeconds, DefaultDelaySeconds),
        SkipVisualValidation = dto.SkipVisualValidation ?? false,
        VisualThreshold = Within(dto.VisualThreshold, 0, MaxVisualThreshold, DefaultVisualThreshold),
        VisualRegionSize = Within(dto.VisualRegionSize, 1, MaxVisualRegionSize, DefaultVisualRegionSize),
        VisualMethod = Choice(dto.VisualMethod, [VisualMethodPhash, VisualMethodAhash, VisualMethodNone], VisualMethodPhash),
        ParameterStrategy = Choice(dto.ParameterStrategy, [ParameterStrategyLlm, ParameterStrategyPreset], ParameterStrategyLlm),
    };

    /// <summary>
    /// A NaN stored value fails both comparisons and so becomes the fallback.
    /// </summary>
    private static double Within(double? stored, double minimum, double maximum, double fallback) =>
        stored is { } value && value >= minimum && value <= maximum ? value : fallback;

    /// <summary>
    /// The minimum differs by setting: region size starts at 1, the others at 0.
    /// </summary>
    private static int Within(int? stored, int minimum, int maximum, int fallback) =>
        stored is { } value && value >= minimum && value <= maximum ? value : fallback;

    /// <summary>
    /// Writes every value, including defaults, so the saved file always holds all seven keys.
    /// </summary>
    public void Save(string projectRoot)
    {
        var dto = new FileDto(Enabled, DelaySeconds, SkipVisualValidation, VisualThreshold, VisualRegionSize,
            VisualMethod, ParameterStrategy);
        var path = PathOf(projectRoot);
        // Creates the utils folder on first save; the path always has a parent, so the
        // null-forgiving operator holds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(dto, JsonOptions));
    }

    /// <summary>The value in lower case when it is one of <paramref name="allowed"/> -
    /// matched without regard to case - otherwise <paramref name="fallback"/>.</summary>
    private static string Choice(string? stored, string[] allowed, string fallback)
    {
        // The stored value is compared without regard to case, so "PHash" is kept and written back
        // as "phash".
        if (stored == null || !Array.Exists(allowed, a => string.Equals(a, stored, StringComparison.OrdinalIgnoreCase)))
            return fallback;

        return stored.ToLowerInvariant();
    }

    /// <summary>One setter per name the settings page edits; an unknown
    /// name, or a value which is not the type that name accepts, leaves
    /// the settings unchanged and says what it would take.</summary>
    public bool TryWith(string name, string value, out CachingConfig updated, out string? error)
    {
        // The out value is set before any early return, so on failure the caller receives the
        // unchanged settings.
        updated = this;
        if (!Setters.TryGetValue(name, out var set))
        {
            error = $"Unknown caching setting '{name}'. Use one of: {string.Join(", ", SettingNames)}.";
            return false;
        }

        // A setter returns null both for an unparsable value and for one outside its range; both
        // lead to the same message.
        if (set(this, value) is not { } settings)
        {
            // Echoes the canonical spelling of the name rather than the case the user typed;
            // SettingNames and Accepted hold the same keys as Setters, so First and the lookup do
            // not fail here.
            error = $"{SettingNames.First(n => n.Equals(name, StringComparison.OrdinalIgnoreCase))} expects {Accepted[name]}, got '{value}'.";
            return false;
        }

        updated = settings;
        error = null;
        return true;
    }

    /// <summary>What a setting takes - the copy the settings page shows under
    /// the name so the user knows what a correct value looks like.</summary>
    public static string Accepts(string name) => Accepted[name];

    /// <summary>A typed numeric value in the form that is kept: limited to
    /// its range, rounded to a whole number unless it is the delay, and the
    /// default when what was typed is not numeric at all.</summary>
    public static string Clamp(string name, string typed)
    {
        // Only the three numeric names have ranges; passing any other name throws
        // KeyNotFoundException.
        var (minimum, maximum, fallback) = Ranges[name];
        // NaN is rejected explicitly because Math.Clamp would pass it through. Infinity parses and
        // clamps to a bound, e.g. "1e999" for the delay gives "30".
        var value = double.TryParse(typed, NumberStyles.Float, Number, out var parsed) && !double.IsNaN(parsed)
            ? Math.Clamp(parsed, minimum, maximum) : fallback;

        // The delay keeps fractions, e.g. "2.75" stays "2.75", while for the threshold "12.6"
        // becomes "13" and "-5" becomes "0".
        return name.Equals(DelaySecondsName, StringComparison.OrdinalIgnoreCase)
            ? value.ToString(Number)
            : ((int)Math.Round(value)).ToString(Number);
    }

    /// <summary>
    /// Returns the allowed spelling, not what was typed, so "AHASH" is stored as "ahash".
    /// </summary>
    private static string? Pick(string value, string[] allowed) =>
        Array.Find(allowed, a => string.Equals(a, value, StringComparison.OrdinalIgnoreCase));

    /// <summary>The caching the action runner hands the agent, or null when
    /// caching is off.</summary>
    public CachingOptions? ToCachingOptions(string projectRoot, string? cacheDir = null)
    {
        // When caching is off, no options are built, and the runner receives no cache
        // configuration.
        if (!Enabled)
            return null;

        var options = new CachingOptions
        {
            Strategy = CachingStrategy.Auto,
            CacheDir = cacheDir ?? Path.Combine(projectRoot, CacheFolderName),
            Execution = new CacheExecutionOptions
            {
                DelayTimeBetweenActions = TimeSpan.FromSeconds(DelaySeconds),
                SkipVisualValidation = SkipVisualValidation,
                VisualValidationThreshold = VisualThreshold,
            },
            Writing = new CacheWritingOptions
            {
                ParameterIdentificationStrategy = ParameterStrategy == ParameterStrategyPreset
                    ? ParameterIdentificationStrategy.Preset
                    : ParameterIdentificationStrategy.Llm,
                VisualVerificationMethod = VisualMethod switch
                {
                    VisualMethodAhash => VisualValidationMethod.Ahash,
                    VisualMethodNone => VisualValidationMethod.None,
                    _ => VisualValidationMethod.Phash,
                },
                VisualValidationRegionSize = VisualRegionSize,
            },
        };

        return options;
    }

    private static string PathOf(string projectRoot) => Path.Combine(projectRoot, "utils", "caching.json");

    /// <summary>The settings as stored in the file; a missing value is
    /// replaced by its default on load.</summary>
    private sealed record FileDto(
        bool? Enabled,
        double? DelaySeconds,
        bool? SkipVisualValidation,
        int? VisualThreshold,
        int? VisualRegionSize,
        string? VisualMethod,
        string? ParameterStrategy);
}

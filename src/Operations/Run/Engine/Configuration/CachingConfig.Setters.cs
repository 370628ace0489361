using System.Collections.Generic;
using System.Globalization;
using BridaVan.Caching;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>The caching settings the settings page edits: the names that may
/// be set, how each is parsed, and what each takes.</summary>
public sealed partial record CachingConfig
{
    /// <summary>The settings the settings page edits.</summary>
    public static IReadOnlyList<string> SettingNames { get; } =
    [
        DelaySecondsName,
        SkipVisualValidationName,
        VisualThresholdName,
        VisualRegionSizeName,
        VisualMethodName,
        ParameterStrategyName,
    ];

    /// <summary>
    /// Invariant culture keeps "1.5" meaning one and a half whatever the machine locale, both when
    /// parsing and when formatting.
    /// </summary>
    private static readonly CultureInfo Number = CultureInfo.InvariantCulture;

    /// <summary>Each setting's parser; a value it takes yields the settings
    /// with it in, anything else yields nothing.</summary>
    private static readonly Dictionary<string, Func<CachingConfig, string, CachingConfig?>> Setters =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [DelaySecondsName] = (c, v) =>
                double.TryParse(v, NumberStyles.Float, Number, out var d) && d is >= 0 and <= MaxDelaySeconds
                    ? c with { DelaySeconds = d } : null,
            [SkipVisualValidationName] = (c, v) =>
                bool.TryParse(v, out var b) ? c with { SkipVisualValidation = b } : null,
            [VisualThresholdName] = (c, v) =>
                int.TryParse(v, Number, out var n) && n is >= 0 and <= MaxVisualThreshold
                    ? c with { VisualThreshold = n } : null,
            [VisualRegionSizeName] = (c, v) =>
                int.TryParse(v, Number, out var n) && n is >= 1 and <= MaxVisualRegionSize
                    ? c with { VisualRegionSize = n } : null,
            [VisualMethodName] = (c, v) =>
                Pick(v, [VisualMethodPhash, VisualMethodAhash, VisualMethodNone]) is { } m
                    ? c with { VisualMethod = m } : null,
            [ParameterStrategyName] = (c, v) =>
                Pick(v, [ParameterStrategyLlm, ParameterStrategyPreset]) is { } s
                    ? c with { ParameterStrategy = s } : null,
        };

    /// <summary>What each setting takes - the settings page shows this under
    /// the name and TryWith names it in its error.</summary>
    private static readonly Dictionary<string, string> Accepted = new(StringComparer.OrdinalIgnoreCase)
    {
        [DelaySecondsName] = $"seconds from 0 to {MaxDelaySeconds.ToString(Number)}",
        [SkipVisualValidationName] = "true or false",
        [VisualThresholdName] = $"a whole number from 0 to {MaxVisualThreshold}",
        [VisualRegionSizeName] = $"pixels from 1 to {MaxVisualRegionSize}",
        [VisualMethodName] = $"{VisualMethodPhash}, {VisualMethodAhash} or {VisualMethodNone}",
        [ParameterStrategyName] = $"{ParameterStrategyLlm} or {ParameterStrategyPreset}",
    };

    /// <summary>Each numeric setting's range and the value input that is not
    /// a number falls back to.</summary>
    private static readonly Dictionary<string, (double Minimum, double Maximum, double Fallback)> Ranges =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [DelaySecondsName] = (0, MaxDelaySeconds, DefaultDelaySeconds),
            [VisualThresholdName] = (0, MaxVisualThreshold, DefaultVisualThreshold),
            [VisualRegionSizeName] = (1, MaxVisualRegionSize, DefaultVisualRegionSize),
        };
}

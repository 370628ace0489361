using BridaVan.Operations.Run.Engine.Reporting;

namespace BridaVan.Operations.Run.Engine;

/// <summary>Per-reporter toggle and config. <c>Config</c>: string key/value pairs for the reporter.</summary>
public sealed record ReporterSetting(bool Enabled, IReadOnlyDictionary<string, string> Config)
{
    /// <summary>
    /// On and Off are shared instances, so their Config maps must never be mutated; ConfigOf hands
    /// On.Config out for every absent id.
    /// </summary>
    public static ReporterSetting On { get; } = new(true, new Dictionary<string, string>());
    public static ReporterSetting Off { get; } = new(false, new Dictionary<string, string>());
}

/// <summary>Report-reporter selection for one run. <c>Reporters</c>: id → setting.</summary>
public sealed record ReportSpec
{
    /// <summary>
    /// Lookups use ordinal comparison, so ids are case-sensitive; an id with no entry falls back to
    /// the catalog default, and an id unknown to the catalog counts as disabled.
    /// </summary>
    public IReadOnlyDictionary<string, ReporterSetting> Reporters { get; init; } =
        new Dictionary<string, ReporterSetting>(StringComparer.Ordinal);

    /// <summary>Whether report reporter <paramref name="id"/> is enabled (explicit override or catalog default).</summary>
    public bool IsEnabled(string id) =>
        Reporters.TryGetValue(id, out var setting)
            ? setting.Enabled
            : ReporterCatalog.Find(id)?.Kind == ReporterKind.Default;

    /// <summary>Config for <paramref name="id"/>, or an empty map when absent.</summary>
    public IReadOnlyDictionary<string, string> ConfigOf(string id) =>
        Reporters.TryGetValue(id, out var setting) ? setting.Config : ReporterSetting.On.Config;

    /// <summary>A copy of this spec with <paramref name="id"/> set to <paramref name="setting"/>.</summary>
    public ReportSpec With(string id, ReporterSetting setting) => this with
    {
        Reporters = new Dictionary<string, ReporterSetting>(Reporters, StringComparer.Ordinal) { [id] = setting }
    };

    /// <summary>A copy of this spec with <paramref name="id"/> toggled on/off (no config change).</summary>
    public ReportSpec With(string id, bool enabled) => With(id, enabled ? ReporterSetting.On : ReporterSetting.Off);
}

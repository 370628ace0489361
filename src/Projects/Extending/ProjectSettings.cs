using System.Globalization;
using BridaVan.Configuration;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Services.Dreaming;
using BridaVan.Persistence;
using BridaVan.Projects.Ports;
using BridaVan.Shared;
using BridaVan.TestCenter.Domain;

namespace BridaVan.Projects.Extending;

/// <summary>
/// A project's behaviour settings: a fixed vocabulary of areas and names, each value described
/// by the range it accepts — caching, reporting, in-flight guidance, and Dreaming.
/// </summary>
public sealed class ProjectSettings(IProjectConfigurations configurations)
{
    public const string CachingArea = "caching";
    public const string ReportingArea = "reporting";
    public const string InFlightGuidanceArea = "in_flight_guidance";
    public const string DreamingArea = "dreaming";

    public const string EnabledName = "enabled";
    public const string ModelName = "model";
    public const string CreateReportName = "createReport";
    public const string CadenceName = "cadence";

    /// <summary>Asked before caching goes on: it is experimental and recorded-run-replaying.</summary>
    public const string CachingQuestion =
        "Turn on caching for this project? Caching is experimental, and BridaVan does not recommend it by "
        + "default: a cached run replays the steps recorded earlier, so it can produce wrong results "
        + "that you must check.";

    /// <summary>Asked before Dreaming goes on: it shapes project files after each run.</summary>
    public const string DreamingQuestion =
        "Turn on Dreaming for this project? Dreaming can change your tests and rules based on past runs, "
        + "always after you approve each change. Make a backup of the project first, for example a copy "
        + "of the project folder.";

    private const string BoolAccepts = "true or false";
    private const string ModelAccepts =
        "provider:model-id, such as `bridavan:claude-sonnet-5`, or empty for the global model; "
        + "the provider is `bridavan` or one set up in BridaVan Desktop";
    private const char ModelSeparator = ':';

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>The areas there are: the fixed vocabulary.</summary>
    public static IReadOnlyList<string> Areas { get; } =
        [CachingArea, ReportingArea, InFlightGuidanceArea, DreamingArea];

    /// <summary>Every setting the project has and the value it has now.</summary>
    public async Task<IReadOnlyList<ProjectSetting>> ReadAsync(
        ProjectRoot root,
        CancellationToken cancellationToken = default
    )
    {
        var config = await LoadAsync(root, cancellationToken).ConfigureAwait(false);
        var settings = new List<ProjectSetting>();
        // Caching is read from its own file under the project path, not from the loaded
        // configuration, so a failure to read it is not wrapped as ProjectOperationException.
        settings.AddRange(CachingSettings(CachingConfig.Load(root.Path)));
        settings.AddRange(ReportingSettings(config.Get<ReportingConfig>()));
        settings.AddRange(GuidanceSettings(config.Get<InFlightGuidanceConfig>()));
        settings.AddRange(DreamingSettings(config.Get<DreamingConfig>()));
        return settings;
    }

    /// <summary>Set one setting to a textual value, and return it as it then stands.</summary>
    public Task<ProjectSetting> SetAsync(
        ProjectRoot root,
        string area,
        string name,
        string value,
        Func<string, CancellationToken, Task> confirmTurningOn,
        CancellationToken cancellationToken = default
    ) =>
        area.Trim().ToLowerInvariant() switch
        {
            CachingArea => SetCachingAsync(root, name, value, confirmTurningOn, cancellationToken),
            ReportingArea => SetReportingAsync(root, name, value, cancellationToken),
            InFlightGuidanceArea => SetGuidanceAsync(root, name, value, cancellationToken),
            DreamingArea => SetDreamingAsync(root, name, value, confirmTurningOn, cancellationToken),
            _ => throw ProjectOperationException.Refused(
                ProjectRefusal.NotFound,
                $"There is no settings area '{area}'. Use {Choices(Areas)}."
            ),
        };

    /// <summary>
    /// Reset caching to its defaults, keeping the one value that is the user's own choice:
    /// whether caching is on at all.
    /// </summary>
    public static Task ResetCachingAsync(ProjectRoot root, CancellationToken cancellationToken = default)
    {
        var current = CachingConfig.Load(root.Path);
        // Only Enabled is copied over, and every other caching value takes the CachingConfig
        // default. The Load call runs on the caller's thread, and only the Save call is moved to
        // the thread pool.
        return Task.Run(() => new CachingConfig { Enabled = current.Enabled }.Save(root.Path), cancellationToken);
    }

    private static async Task<ProjectSetting> SetCachingAsync(
        ProjectRoot root,
        string name,
        string value,
        Func<string, CancellationToken, Task> confirmTurningOn,
        CancellationToken cancellationToken
    )
    {
        var current = CachingConfig.Load(root.Path);
        CachingConfig updated;
        if (Is(name, EnabledName))
        {
            var on = Bool(CachingArea, EnabledName, value);
            // The question is asked only when caching goes from off to on, so setting it on again
            // when it is already on asks nothing. The save only happens after confirmTurningOn
            // returns, so a confirmation that throws (for example on refusal) leaves the file
            // unchanged.
            if (on && !current.Enabled)
            {
                await confirmTurningOn(CachingQuestion, cancellationToken).ConfigureAwait(false);
            }

            updated = current with { Enabled = on };
        }
        else
        {
            if (!CachingConfig.SettingNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                throw UnknownName(
                    CachingArea,
                    name,
                    [EnabledName, .. CachingConfig.SettingNames]
                );
            }

            // Names are matched ignoring case, but the trimmed name is passed on as typed, so
            // TryWith must accept the user's casing. Any value it refuses comes back as an
            // ArgumentException carrying its reason.
            if (!current.TryWith(name.Trim(), value.Trim(), out updated!, out var why))
            {
                throw new ArgumentException(why);
            }
        }

        await Task.Run(() => updated.Save(root.Path), cancellationToken).ConfigureAwait(false);
        // Find matches the name ignoring case and surrounding spaces, so " Enabled " finds
        // "enabled". It throws if no setting matches, which cannot happen here because the name
        // was checked above.
        return Find(CachingSettings(updated), name);
    }

    private Task<ProjectSetting> SetReportingAsync(
        ProjectRoot root,
        string name,
        string value,
        CancellationToken cancellationToken
    )
    {
        if (Is(name, CreateReportName))
        {
            // A null result from Parse means the policy name is not known. The message then lists
            // every policy name.
            var policy = ReportPolicies.Parse(value) ?? throw Invalid(ReportingArea, CreateReportName, value, PolicyAccepts);
            return ChangeAsync<ReportingConfig>(
                root,
                name,
                (_, part) => part with { CreateReport = policy },
                scope: null,
                ReportingSettings,
                cancellationToken
            );
        }

        if (Is(name, ModelName))
        {
            return ChangeAsync<ReportingConfig>(
                root,
                name,
                (config, part) => part with { Model = ModelOf(config, value) },
                PersistenceScope.User,
                ReportingSettings,
                cancellationToken
            );
        }

        throw UnknownName(ReportingArea, name, [CreateReportName, ModelName]);
    }

    private Task<ProjectSetting> SetGuidanceAsync(
        ProjectRoot root,
        string name,
        string value,
        CancellationToken cancellationToken
    )
    {
        if (Is(name, EnabledName))
        {
            var on = Bool(InFlightGuidanceArea, EnabledName, value);
            return ChangeAsync<InFlightGuidanceConfig>(
                root,
                name,
                (_, part) => part with { Enabled = on },
                scope: null,
                GuidanceSettings,
                cancellationToken
            );
        }

        if (Is(name, CadenceName))
        {
            var cadence = Cadence(value);
            return ChangeAsync<InFlightGuidanceConfig>(
                root,
                name,
                (_, part) => part with { Cadence = cadence },
                scope: null,
                GuidanceSettings,
                cancellationToken
            );
        }

        if (Is(name, ModelName))
        {
            return ChangeAsync<InFlightGuidanceConfig>(
                root,
                name,
                (config, part) => part with { Model = ModelOf(config, value) },
                PersistenceScope.User,
                GuidanceSettings,
                cancellationToken
            );
        }

        throw UnknownName(InFlightGuidanceArea, name, [EnabledName, CadenceName, ModelName]);
    }

    private async Task<ProjectSetting> SetDreamingAsync(
        ProjectRoot root,
        string name,
        string value,
        Func<string, CancellationToken, Task> confirmTurningOn,
        CancellationToken cancellationToken
    )
    {
        if (Is(name, EnabledName))
        {
            var on = Bool(DreamingArea, EnabledName, value);
            var config = await LoadAsync(root, cancellationToken).ConfigureAwait(false);
            // Dreaming reads its current state from the project configuration rather than a
            // separate file. ChangeAsync then loads the configuration again, so what it saves is
            // based on a second read.
            if (on && !config.Get<DreamingConfig>().Enabled)
            {
                await confirmTurningOn(DreamingQuestion, cancellationToken).ConfigureAwait(false);
            }

            return await ChangeAsync<DreamingConfig>(
                root,
                name,
                (_, part) => part with { Enabled = on },
                scope: null,
                DreamingSettings,
                cancellationToken
            ).ConfigureAwait(false);
        }

        if (Is(name, ModelName))
        {
            return await ChangeAsync<DreamingConfig>(
                root,
                name,
                (config, part) => part with { Model = ModelOf(config, value) },
                PersistenceScope.User,
                DreamingSettings,
                cancellationToken
            ).ConfigureAwait(false);
        }

        throw UnknownName(DreamingArea, name, [EnabledName, ModelName]);
    }

    private async Task<ProjectSetting> ChangeAsync<T>(
        ProjectRoot root,
        string name,
        Func<IConfigService, T, T> change,
        PersistenceScope? scope,
        Func<T, IEnumerable<ProjectSetting>> settings,
        CancellationToken cancellationToken
    )
        where T : class, IBridaVanConfig
    {
        var config = await LoadAsync(root, cancellationToken).ConfigureAwait(false);
        // The change is computed against the loaded configuration. ModelOf may throw
        // ArgumentException here, before anything is saved.
        var updated = change(config, config.Get<T>());

        try
        {
            // Model changes pass PersistenceScope.User, so they are saved per user. A null scope
            // is used for every other setting, which saves it with the project.
            var result = await config.ChangeAsync<T>(_ => updated, scope ?? PersistenceScope.Project, cancellationToken).ConfigureAwait(false);
            return Find(settings(result.Value), name);
        }
        catch (ConfigException exc)
        {
            throw new ProjectOperationException(
                $"The project's settings could not be saved: {exc.Message}",
                exc
            );
        }
    }

    private async Task<IConfigService> LoadAsync(ProjectRoot root, CancellationToken cancellationToken)
    {
        // Configuration read failures are rethrown as ProjectOperationException, keeping the
        // original as the inner exception. Other exception types pass through unchanged.
        var config = configurations.For(root);
        try
        {
            await config.LoadAsync(cancellationToken).ConfigureAwait(false);
            return config;
        }
        catch (ConfigException exc)
        {
            throw new ProjectOperationException(
                $"The project's settings could not be read: {exc.Message}",
                exc
            );
        }
    }

    private static IEnumerable<ProjectSetting> CachingSettings(CachingConfig caching) =>
    [
        new(CachingArea, EnabledName, Text(caching.Enabled), BoolAccepts),
        .. CachingConfig.SettingNames.Select(n => new ProjectSetting(
            CachingArea,
            n,
            CachingValue(caching, n),
            CachingConfig.Accepts(n)
        )),
    ];

    /// <summary>
    /// The default arm maps every other name to ParameterStrategy, so a new entry in
    /// CachingConfig.SettingNames needs its own arm here, or it will show the parameter strategy's
    /// value.
    /// </summary>
    private static string CachingValue(CachingConfig caching, string name) =>
        name switch
        {
            "delaySeconds" => caching.DelaySeconds.ToString(Invariant),
            "skipVisualValidation" => Text(caching.SkipVisualValidation),
            "visualThreshold" => caching.VisualThreshold.ToString(Invariant),
            "visualRegionSize" => caching.VisualRegionSize.ToString(Invariant),
            "visualMethod" => caching.VisualMethod,
            _ => caching.ParameterStrategy,
        };

    private static IEnumerable<ProjectSetting> ReportingSettings(ReportingConfig reporting) =>
    [
        new(ReportingArea, CreateReportName, ReportPolicies.NameOf(reporting.CreateReport), PolicyAccepts),
        new(ReportingArea, ModelName, ModelText(reporting.Model), ModelAccepts),
    ];

    private static IEnumerable<ProjectSetting> GuidanceSettings(InFlightGuidanceConfig guidance) =>
    [
        new(InFlightGuidanceArea, EnabledName, Text(guidance.Enabled), BoolAccepts),
        new(InFlightGuidanceArea, CadenceName, guidance.Cadence.ToString(Invariant), CadenceAccepts),
        new(InFlightGuidanceArea, ModelName, ModelText(guidance.Model), ModelAccepts),
    ];

    private static IEnumerable<ProjectSetting> DreamingSettings(DreamingConfig dreaming) =>
    [
        new(DreamingArea, EnabledName, Text(dreaming.Enabled), BoolAccepts),
        new(DreamingArea, ModelName, ModelText(dreaming.Model), ModelAccepts),
    ];

    private static string PolicyAccepts =>
        Choices(ReportPolicies.All.Select(ReportPolicies.NameOf));

    private static string CadenceAccepts =>
        Choices(InFlightGuidanceConfig.CadenceStops.Select(s => s.ToString(Invariant)));

    private static int Cadence(string value)
    {
        // Only the listed cadence stops are accepted. Any other integer is refused, as is text
        // that does not parse.
        if (
            !int.TryParse(value.Trim(), NumberStyles.Integer, Invariant, out var cadence)
            || !InFlightGuidanceConfig.CadenceStops.Contains(cadence)
        )
        {
            throw Invalid(InFlightGuidanceArea, CadenceName, value, CadenceAccepts);
        }

        return cadence;
    }

    /// <summary>
    /// Empty text clears both parts, which selects the global model. Both parts are trimmed and
    /// empty parts become null, so "bridavan:" keeps a provider and no model id, and ":x" keeps a
    /// model id and no provider. Only a non-empty provider is checked against the configured
    /// providers.
    /// </summary>
    private static ModelSelection ModelOf(IConfigService config, string value)
    {
        var text = value.Trim();
        if (text.Length == 0)
        {
            return new ModelSelection();
        }

        // Only the first separator splits the text, so "p:a:b" gives provider "p" and model id
        // "a:b".
        var separator = text.IndexOf(ModelSeparator, StringComparison.Ordinal);
        if (separator < 0)
        {
            throw new ArgumentException($"model expects {ModelAccepts}, got '{value}'.");
        }

        var provider = text[..separator].Trim();
        var modelId = text[(separator + 1)..].Trim();
        if (provider.Length > 0 && config.Get<ProvidersConfig>().Find(provider) is null)
        {
            throw new ArgumentException(
                $"There is no model provider '{provider}'. Name "
                + "bridavan, or a provider set up in BridaVan Desktop's model settings."
            );
        }

        return new ModelSelection
        {
            Provider = provider.Length > 0 ? provider : null,
            ModelId = modelId.Length > 0 ? modelId : null,
        };
    }

    /// <summary>
    /// This is the inverse of ModelOf for display. A missing part shows as empty on its side of the
    /// separator, and a fully empty selection shows as "", which ModelOf reads back as the global
    /// model.
    /// </summary>
    private static string ModelText(ModelSelection selection) =>
        selection.Provider is not null || selection.ModelId is not null
            ? $"{selection.Provider}{ModelSeparator}{selection.ModelId}"
            : "";

    private static bool Bool(string area, string name, string value)
    {
        // bool.TryParse accepts "true" and "false" in any casing, so "TRUE" is allowed, but "1"
        // and "yes" are refused.
        if (!bool.TryParse(value.Trim(), out var on))
        {
            throw Invalid(area, name, value, BoolAccepts);
        }

        return on;
    }

    private static string Text(bool value) => value ? "true" : "false";

    private static bool Is(string name, string expected) =>
        string.Equals(name.Trim(), expected, StringComparison.OrdinalIgnoreCase);

    private static ProjectSetting Find(IEnumerable<ProjectSetting> settings, string name) =>
        settings.First(s => Is(name, s.Name));

    /// <summary>Names a refusal can list, joined as "a, b or c".</summary>
    private static string Choices(IEnumerable<string> choices)
    {
        var names = choices.ToList();
        // For example, ["a","b","c"] becomes "a, b or c". A single name is returned as it is, and
        // an empty list gives "".
        return names.Count >= 2
            ? string.Join(", ", names[..^1]) + " or " + names[^1]
            : string.Concat(names);
    }

    private static ArgumentException Invalid(string area, string name, string value, string accepts) =>
        new($"The {area} setting {name} expects {accepts}, got '{value}'.");

    private static ProjectOperationException UnknownName(
        string area,
        string name,
        IEnumerable<string> names
    ) =>
        ProjectOperationException.Refused(
            ProjectRefusal.NotFound,
            $"The {area} settings have no '{name}'. Use {Choices(names)}."
        );
}

using BridaVan.AppData.Models;
using BridaVan.Configuration;
using BridaVan.Shared;
using BridaVan.AppData.Projects;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Operations.Run.Engine;
using BridaVan.Devices.Materialization.Idp;
using BridaVan.Devices.Setup;
using BridaVan.Projects;
using BridaVan.Persistence;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Services.Runs;

namespace BridaVan.Run.Headless;

/// <summary>
/// Configuration in the CLI's terms: the settings the application declares, stacked over the managed environment file
/// and the process environment, and written to — explicitly — the project file, its personal companion, or the user
/// file. What is not in the catalog is not a setting and is neither shown nor accepted.
/// </summary>
internal sealed class CliConfig(CliConfiguration configuration, CliWorkspace? workspace = null, ModelCheck? check = null)
{
    private readonly CliConfiguration _configuration = configuration;
    /// <summary>
    /// An injected lookup replaces the process environment. That lets a test control which
    /// variables appear present.
    /// </summary>
    private readonly Func<string, string?> _variable = configuration.Variable ?? Environment.GetEnvironmentVariable;
    // The account the CLI runs in. When it is not available there is no workspace to name, and switching it says as
    // much rather than writing a workspace id it cannot confirm.
    private readonly CliWorkspace? _workspace = workspace;
    // Validates the model provider a change would store. Injected, so a test can stand in for it.
    private readonly ModelCheck _check = check ?? Validate(new ModelProviderValidator(null, null));

    private const string WorkspaceIdPath = "inference.workspaceId";
    private const string ProvidersKey = "providers";

    /// <summary>
    /// The working directory whose project configuration the project scope addresses. Set where a run resolves it:
    /// every other entry point has no project root.
    /// </summary>
    public string? ProjectRoot { get; init; }

    /// <summary>
    /// The service is created on first use and then kept. ProjectRoot is init-only, so it cannot
    /// change after that point.
    /// </summary>
    private ConfigService Service => _service ??= _configuration.ConfigOf(ProjectRoot);
    private ConfigService? _service;

    /// <summary>The setting catalog: every key the application declares, with the environment variables the operator may set it from.</summary>
    public static ConfigSchema Catalog => UserConfigs.CatalogOf(
        typeof(UserConfigs).Assembly,
        typeof(ModelProviderParts).Assembly,
        typeof(DeviceSetupConfigs).Assembly,
        typeof(IdpConfig).Assembly,
        typeof(ReportingConfig).Assembly,
        typeof(RunQueueConfig).Assembly,
        typeof(ProjectServiceCollectionExtensions).Assembly);

    /// <summary>The project configuration's stores, shared or personal.</summary>
    public static IConfigStore[] ProjectStores(string projectRoot) =>
    [
        new ProjectConfigStore(Catalog, projectRoot),
        new ProjectLocalConfigStore(Catalog, projectRoot),
    ];

    /// <summary>
    /// Loads the project's migrations into its configuration file at the working directory's root, where they
    /// are reported before the run is refused.
    /// </summary>
    public static async Task ReportProjectMigrationsAsync(string projectRoot, CliConsole console)
    {
        // A project without bridavan.json has nothing to migrate, so nothing is reported.
        if (!File.Exists(Path.Combine(projectRoot, "bridavan.json"))) return;
        ProjectFileConfigStore store = new ProjectConfigStore(Catalog, projectRoot);
        foreach (var error in await store.MigrateAsync())
            console.Warning(error.ToString());
    }

    /// <summary>The keys the CLI accepts — the settings and the workspace, though not the variables a setting may be given by.</summary>
    public static IEnumerable<string> Keys =>
    [.. new[] { "workspace" }, .. Catalog.Fields.Select(f => f.DisplayPath)];

    /// <summary>
    /// The configuration layers the CLI stacks its settings from, in order of precedence: the application settings,
    /// the explicitly designated file, the managed environment file, and the process environment — each later name
    /// overrides the same name taken from earlier.
    /// </summary>
    public static IReadOnlyList<ConfigLayer> Layers(Func<string, string?> variable, IReadOnlySet<string> dotEnv,
        IEnumerable<string>? environmentNames = null, Func<string, string?>? appSetting = null, ConfigLayer? configFile = null) =>
    [
        ConfigLayer.FromAppSettings(Catalog, appSetting ?? (_ => null)),
        .. configFile is null ? [] : new[] { configFile },
        ConfigLayer.FromEnvironment(Catalog, ConfigSource.ManagedEnvironmentFile, name => dotEnv.Contains(name) ? variable(name) : null, dotEnv),
        ConfigLayer.FromEnvironment(Catalog, ConfigSource.ProcessEnvironment, name => dotEnv.Contains(name) ? null : variable(name), environmentNames ?? ProcessVariableNames())
    ];

    /// <summary>
    /// Every process variable name is offered to the environment layer. The catalog decides which
    /// of them are settings.
    /// </summary>
    private static IEnumerable<string> ProcessVariableNames() =>
        Environment.GetEnvironmentVariables().Keys.Cast<string>();

    /// <summary>
    /// The configuration as stored at <paramref name="scope"/>, read from the stores directly rather than resolved.
    /// </summary>
    public async Task<Config> StoredAsync(PersistenceScope scope = PersistenceScope.Project)
    {
        // Only values stored in the scope's own store are read. Environment and app settings
        // layers are left out, so this shows what the file holds rather than what wins.
        var entries = (await Service.LoadAsync()).Entries(scope, ConfigSource.StoredValue);
        return Config.FromRaw(Catalog, entries.ToJson(), _variable, SettingSource.Of(scope).Label);
    }

    /// <summary>
    /// The configuration the application would load: every layer stacked.
    /// </summary>
    public Task<ResolvedConfig> ResolveAsync() => Service.LoadAsync();

    /// <summary>
    /// The configuration as the customer reads it: the setting, its value, and what took it.
    /// <paramref name="key"/> is the workspace (which is not a catalog setting) or a catalog path.
    /// </summary>
    public async Task<ResolvedSetting> ResolveAsync(string key)
    {
        if (IsWorkspace(key))
            return await WorkspaceAsync();
        var field = Catalog.Get(key);
        var resolved = await ResolveAsync();
        return Setting(resolved, field);
    }

    /// <summary>Every setting the configuration as the customer reads it, and what took each.</summary>
    public async Task<IReadOnlyList<ResolvedSetting>> ResolveAllAsync()
    {
        var resolved = await ResolveAsync();
        return
        [
            await WorkspaceAsync(),
            .. Catalog.FieldsIn([resolved.Value.ToRaw()]).Select(field => Setting(resolved, field))
        ];
    }

    /// <summary>The setting at its place in <paramref name="scope"/>, if the scope holds one — what <c>config get --scope</c> reads.</summary>
    public async Task<ResolvedSetting> ResolveInAsync(string key, PersistenceScope scope)
    {
        if (IsWorkspace(key))
            return await WorkspaceAsync();
        var field = Catalog.Get(key);
        var resolved = await ResolveAsync();
        // A scope can hold more than one entry for the same path. The last one is taken as the
        // value the scope holds.
        var entry = resolved.Entries(scope, ConfigSource.StoredValue).LastOrDefault(e => e.Path == field.Path);
        return entry is null
            ? new ResolvedSetting(field.Path, field.Description, null, SettingSource.Of(scope), field.Secret, false,
                $"{SettingSource.Of(scope).Label} holds no value")
            : InScope(resolved, entry, field.Description, scope);
    }

    private static ResolvedSetting InScope(ResolvedConfig resolved, ConfigEntry entry, string? description,
        PersistenceScope scope)
    {
        var origin = resolved.OriginOf(entry.Path);
        // An entry counts as used only when the winning origin is a stored value in this same
        // scope. For example, a value held in the user file loses to the same path set in the
        // project file or the environment.
        var used = origin.Source == ConfigSource.StoredValue && origin.Scope == scope;
        return new ResolvedSetting(entry.Path, description, Text(entry.Value), SettingSource.Of(scope), entry.Secret, used,
            used ? null : $"not used: {SettingSource.Of(origin).Label} wins over it");
    }

    /// <summary>Every setting <paramref name="scope"/> holds, with what it does to the configuration.</summary>
    public async Task<IReadOnlyList<ResolvedSetting>> ResolveAllInAsync(PersistenceScope scope)
    {
        var resolved = await ResolveAsync();
        return [.. resolved.Entries(scope, ConfigSource.StoredValue)
            .Select(entry => InScope(resolved, entry, Catalog.Find(entry.Path)?.Description, scope))];
    }

    /// <summary>Whether <paramref name="key"/> names the workspace the CLI runs in, which is not a catalog setting.</summary>
    public static bool IsWorkspace(string key) => string.Equals(key.Trim(), "workspace", StringComparison.OrdinalIgnoreCase);

    private async Task<ResolvedSetting> WorkspaceAsync()
    {
        var resolved = await ResolveAsync();

        // A workspace the inference sign-in carries is reported with the layer that set it.
        if (resolved.Value.Get<InferenceConfig>() is { WorkspaceId: { } workspace, Token: { Length: > 0 } })
            return new ResolvedSetting("workspace",
                "The BridaVan workspace the CLI runs in and bills to: a name or an id of the signed-in account.",
                workspace, SettingSource.Of(resolved.OriginOf(WorkspaceIdPath)), false, true);

        // Without a CLI sign-in there is no local workspace, so the setting reads as not set.
        var local = _workspace is null ? null : await _workspace.ReadAsync();

        // Otherwise the CLI sign-in's workspace, if it names one.
        return new ResolvedSetting("workspace",
            "The BridaVan workspace the CLI runs in and bills to: a name or an id of the signed-in account.",
            local, local is null ? SettingSource.NotSet : SettingSource.Login, false, true);
    }

    private ResolvedSetting Setting(ResolvedConfig resolved, ConfigField field)
    {
        var value = ConfigEditor.Get(resolved.Value, field.Path);
        // A setting with no value is reported as not set, whatever layer the origin lookup would
        // name.
        var source = value is null ? SettingSource.NotSet : SettingSource.Of(resolved.OriginOf(field.Path));
        var setting = new ResolvedSetting(field.Path, field.Description, Text(value), source, field.Secret, true);

        // What the sign-in decides overrides a value the configuration holds
        if (PassedOver(resolved.Value, field) is { } reason)
            setting = setting with { Used = false, Note = $"not used: {reason}" };

        // A warning the configuration reports for the setting is shown with it
        if (resolved.Value.Warnings.FirstOrDefault(w => w.Path == field.Path) is { } warning)
            setting = setting with { Note = setting.Note is null ? warning.Reason : $"{warning.Reason}; {setting.Note}" };

        return setting;
    }

    /// <summary>
    /// String values are shown without quotes, while everything else is shown as JSON. For example,
    /// the string abc shows as abc, the number 3 as 3, and an object as its JSON text.
    /// </summary>
    private static string? Text(System.Text.Json.Nodes.JsonNode? value) => value switch
    {
        null => null,
        System.Text.Json.Nodes.JsonValue v when v.TryGetValue<string>(out var text) => text,
        _ => value.ToJsonString()
    };

    private string? PassedOver(Config config, ConfigField field)
    {
        // Only the two model sections can be overridden by what the sign-in decides. Every other
        // setting is never passed over here.
        if (field.Section is not ("globalModel" or "runs.model")) return null;
        // Running on inference, or an entitlement that allows an own model, leaves the configured
        // model in force.
        if (ModelSetup.Of(config).RunOnInference || RunModelRules.OwnModelAllowed(_configuration.Entitlement)) return null;
        return _configuration.Entitlement != ModelEntitlement.SignedIn
            ? "no license or sign-in"
            : "signed in: your own provider needs an BridaVan employee account";
    }

    /// <summary>
    /// Writes <paramref name="assignments"/> and removes <paramref name="unset"/>. The workspace is the CLI's own profile and not a
    /// setting — and when a change stores a model provider, the provider is validated.
    /// </summary>
    public async Task<CliConfigChange> SetAsync(IReadOnlyList<KeyValuePair<string, string>> assignments,
        IReadOnlyList<string> unset, PersistenceScope? scope, CancellationToken cancellationToken)
    {
        // When the workspace is assigned more than once, the last assignment wins. It is checked
        // before any setting is written, so a workspace that fails validation throws and leaves
        // the stores untouched.
        var workspace = assignments.Where(a => IsWorkspace(a.Key)).Select(a => a.Value).LastOrDefault();
        // A null account means no workspace was asked for. In that case the sign-in is neither
        // validated nor written.
        var account = workspace is null ? null : await CheckWorkspaceAsync(workspace, cancellationToken);

        var settings = assignments.Where(a => !IsWorkspace(a.Key)).ToList();
        // With no settings to write and none to remove, the stores are not touched at all. The
        // change comes back empty.
        var change = settings.Count > 0 || unset.Count > 0
            ? await ChangeAsync(settings, unset, scope, cancellationToken)
            : new CliConfigChange([], []);

        // The workspace is recorded only once the settings changed with it were written.
        if (account is not null && workspace is not null)
            await account.WriteAsync(workspace, cancellationToken);

        return change;
    }

    private async Task<CliWorkspace> CheckWorkspaceAsync(string workspace, CancellationToken cancellationToken)
    {
        if (_workspace is null)
            throw new CliConfigException("This system keeps no CLI sign-in, so it has no workspace to switch.");

        await _workspace.ValidateAsync(workspace, cancellationToken);
        return _workspace;
    }

    private async Task<CliConfigChange> ChangeAsync(IReadOnlyList<KeyValuePair<string, string>> settings,
        IReadOnlyList<string> unset, PersistenceScope? scope, CancellationToken cancellationToken)
    {
        // The configuration has to be captured before the write. Once SetAsync runs, the previous
        // model setup and provider credentials can no longer be compared against.
        var before = (await Service.LoadAsync(cancellationToken)).Value;
        var written = await Service.SetAsync(settings, unset, scope, cancellationToken);
        // Current is read after SetAsync rather than reloaded, so the comparison sees the
        // configuration exactly as the write left it. Together with the load before the write,
        // this lets CheckModelsAsync tell whether the global model or its provider actually
        // changed.
        return await CheckModelsAsync(before, Service.Current.Value, cancellationToken) with
        {
            Scopes = written.Scopes,
            Shadowed = written.Shadowed
        };
    }

    private async Task<CliConfigChange> CheckModelsAsync(Config before, Config after,
        CancellationToken cancellationToken)
    {
        // Dropped credentials are computed whatever happens to the model. Removing a key from any
        // provider definition is reported even when the global model is untouched.
        var dropped = DroppedKeys(before.Get<ProvidersConfig>(), after.Get<ProvidersConfig>());

        var old = ModelSetup.Of(before);
        var updated = ModelSetup.Of(after);
        // An unchanged global model and provider skip validation entirely. Credentials dropped by
        // the same change are still reported.
        if (old.Global == updated.Global && Equals(old.GlobalProvider, updated.GlobalProvider))
            return new CliConfigChange([], dropped);

        // The provider's last validation is dropped when the global model changes, and recorded again only once
        // the new provider validates.
        var owner = new ModelProviderConfig(Service, _configuration.Local);
        // The old validation mark is cleared before anything else. If the check below throws or
        // fails, the new provider is never left looking validated.
        await owner.MarkUnvalidatedAsync();

        // Nothing is validated when the model will run on inference or when no provider is set
        if (updated.Global.OnInference || updated.GlobalProvider is not { } provider)
            return new CliConfigChange([], dropped);

        // Validation runs against the stored configuration through owner, after the write, so it
        // tests what will actually be used.
        var result = await _check(owner, cancellationToken);
        // Only a successful check restores the validated mark. A failed result is still returned,
        // so the caller can show why.
        if (result.Ok)
            await owner.MarkValidatedAsync();
        return new CliConfigChange([new ModelCheckResult("globalModel", result)], dropped);
    }

    // The provider definitions that held a credential before the change and hold none after it.
    private static List<string> DroppedKeys(ProvidersConfig before, ProvidersConfig after) =>
    [
        .. before.Definitions
            .Where(d => ProviderHosts.HasCredential(d.Value) && !ProviderHosts.HasCredential(after.Definitions.GetValueOrDefault(d.Key)))
            .Select(d => $"{ProvidersKey}.{d.Key}")
    ];

    /// <summary>The variable of a higher layer <paramref name="key"/>'s value is taken from, when one outranks it.</summary>
    public string? OverriddenBy(string key) =>
        Catalog.Find(key) is { } field
        && field.EnvironmentVariables.FirstOrDefault(name => _variable(name) is { Length: > 0 })
        is { } present
            ? present
            : null;

    /// <summary>Validates the model provider the configuration names.</summary>
    public static ModelCheck Validate(ModelProviderValidator validator) => async (model, cancellationToken) =>
    {
        // The Anthropic path turns a missing API key into an empty string. The OpenAI-compatible
        // path passes null through as it is.
        var settings = await model.ReadAsync();
        return settings.Provider switch
        {
            ModelProvider.Vertex =>
                await validator.ValidateVertexAsync(settings.Vertex?.ProjectId, settings.Vertex?.Location,
                    await model.GetVertexCredentialsAsync(), settings.ModelId, cancellationToken),

            ModelProvider.Anthropic =>
                await validator.ValidateAnthropicAsync(settings.EndpointUrl, await model.GetApiKeyAsync() ?? "",
                    settings.ModelId, cancellationToken),

            _ =>
                await validator.ValidateOpenAiCompatibleAsync(settings.EndpointUrl, await model.GetApiKeyAsync(),
                    settings.ModelId, cancellationToken)
        };
    };
}

internal static class CliConfigFile
{
    private const string ConfigMember = "config";

    /// <summary>
    /// The settings a file holds, and where each is set in it. The file is the settings object itself <i>or</i> a
    /// project file that holds its settings under <see cref="ConfigMember"/>. Every setting the file sets is marked
    /// with the file's name.
    /// </summary>
    public static ConfigLayer? Load(string? path)
    {
        // A null, empty or blank path means no file layer is stacked.
        if (string.IsNullOrWhiteSpace(path)) return null;
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new CliConfigException($"The configuration file '{path}' cannot be read: {ex.Message}");
        }
        // Only the file name, not the full path, labels where each setting came from.
        var name = Path.GetFileName(path);
        try
        {
            var layer = ConfigFile.Import(Settings(text), CliConfig.Catalog, name);
            // Every path the file sets is mapped to the file's name, with ordinal comparison. This
            // lets each value be shown as coming from that file.
            return layer with
            {
                Variables = layer.SetPaths(CliConfig.Catalog)
                    .ToDictionary(p => p, _ => name, StringComparer.Ordinal)
            };
        }
        catch (ConfigException ex)
        {
            throw new CliConfigException($"The configuration file '{path}' is refused: {ex.Message}");
        }
    }

    /// <summary>The settings the file stacks: a project file's <see cref="ConfigMember"/> member, or the file itself when it has none.</summary>
    private static string Settings(string text)
    {
        // A file is treated as a project file only when it is a JSON object whose config member is
        // itself an object. For example, {"config":{"a":1}} stacks {"a":1}, while {"config":3}
        // stacks the whole text.
        try { return System.Text.Json.Nodes.JsonNode.Parse(text) is System.Text.Json.Nodes.JsonObject settings && settings[ConfigMember] is System.Text.Json.Nodes.JsonObject nested ? nested.ToJsonString() : text; }
        catch (System.Text.Json.JsonException) { return text; } // The importer reports what is wrong with the text itself
    }
}

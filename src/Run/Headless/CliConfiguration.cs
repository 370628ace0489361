using BridaVan.AppData.Models;
using BridaVan.AppData.Settings;
using BridaVan.AppData.Storage;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using BridaVan.Shared.Network;
using BridaVan.Shared.Secrets;
using BridaVan.Shared.Storage;

namespace BridaVan.Run.Headless;

/// <summary>
/// The configuration and the credentials one CLI command runs with: this user's settings (what BridaVan Desktop
/// stores on this machine, unless they are ignored) under the CLI's app settings, a designated file, the managed
/// environment file and the process environment; the hub credentials (a configured access token or the stored
/// login); and the entitlement they give.
/// </summary>
internal sealed class CliConfiguration
{
    private readonly ILocalStorage? _local;
    private readonly ISecureStorage? _secure;
    private readonly bool _ignoreAppSettings;
    private readonly Func<IReadOnlyList<ConfigLayer>> _layers;
    private IReadOnlyList<string> _seed = [];

    private CliConfiguration(ILocalStorage? local, ISecureStorage? secure, bool ignoreAppSettings,
        Func<string, string?>? variable, Func<IReadOnlyList<ConfigLayer>> layers, AppSettingsSource source)
    {
        _local = local;
        _secure = secure;
        _ignoreAppSettings = ignoreAppSettings;
        _layers = layers;
        Variable = variable;
        Source = source;
        Config = ConfigOf(null);
    }

    /// <summary>No configuration read: the catalog's defaults, no credentials.</summary>
    public static CliConfiguration None { get; } = new(null, null, true, null, static () => [], AppSettingsSource.None);

    /// <summary>The variable lookup the configuration was read with; <c>null</c> for the process environment.</summary>
    public Func<string, string?>? Variable { get; }

    /// <summary>Whether BridaVan Desktop's settings on this machine took part.</summary>
    public AppSettingsSource Source { get; }

    /// <summary>The user-level configuration: this user's settings and the process layers.</summary>
    public ConfigService Config { get; }

    /// <summary>The user-level configuration as last loaded; <c>null</c> before it was.</summary>
    public ResolvedConfig? Resolved { get; private set; }

    /// <summary>Who the CLI is to the hub; <c>null</c> without credentials.</summary>
    public CliHubCredentials? Hub { get; private set; }

    /// <summary>What the credentials entitle the CLI to run.</summary>
    public ModelEntitlement Entitlement => Hub is null
        ? ModelEntitlement.None
        : Hub.BridaVanEmployee ? ModelEntitlement.BridaVanHubEmployee : ModelEntitlement.BridaVanHub;

    /// <summary>The plain settings storage of this user (pricing, the provider's validation mark).</summary>
    public ILocalStorage Local => _local ?? AppDataStores.Local();

    /// <summary>Reads the configuration and the credentials.</summary>
    /// <param name="ignoreAppSettings">Leaves out what BridaVan Desktop stores on this machine.</param>
    /// <param name="variable">Reads an environment variable.</param>
    /// <param name="loginStore">The stored CLI login; <c>null</c> where the system keeps none.</param>
    /// <param name="dotEnv">The names the project's .env declares, which outrank the shell.</param>
    /// <param name="config">A designated configuration file's layer.</param>
    /// <param name="writes">Whether the command writes settings, so an earlier version's settings are carried over first.</param>
    public static async Task<CliConfiguration> ReadAsync(bool ignoreAppSettings, Func<string, string?> variable,
        CliLoginStore? loginStore, IReadOnlySet<string>? dotEnv = null, ConfigLayer? config = null, bool writes = false)
    {
        try
        {
            var local = AppDataStores.Local();
            var secure = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? AppDataStores.Secure() : null;
            var appSettings = CliAppSettings.Find(AppContext.BaseDirectory, variable);
            var names = dotEnv ?? new HashSet<string>();
            IReadOnlyList<string> seed = writes && !ignoreAppSettings && secure is not null
                ? await UserConfigs.MigrateAsync(CliConfig.Catalog, local, secure).ConfigureAwait(false)
                : [];
            var document = UserConfigs.DocumentBeside(local);
            var source = ignoreAppSettings ? AppSettingsSource.Ignored
                : document is not null && File.Exists(document) ? AppSettingsSource.Machine : AppSettingsSource.None;

            var configuration = new CliConfiguration(local, secure, ignoreAppSettings, variable,
                () => CliConfig.Layers(variable, names, appSetting: appSettings.AppSetting, configFile: config), source)
            {
                _seed = seed,
            };
            configuration.Resolved = await configuration.Config.LoadAsync().ConfigureAwait(false);
            configuration.Hub = await CliHubCredentials.ReadAsync(configuration, loginStore).ConfigureAwait(false);
            return configuration;
        }
        catch (ConfigException exception)
        {
            throw new CliConfigException("This machine's settings cannot be read: " + exception.Message);
        }
    }

    /// <summary>Reads the configuration without the stored login: for what the machine's settings alone decide.</summary>
    public static Task<CliConfiguration> OpenAsync(bool ignoreAppSettings, Func<string, string?> variable) =>
        ReadAsync(ignoreAppSettings, variable, null);

    /// <summary>
    /// The configuration of <paramref name="projectRoot"/>: this user's settings, the project's shared and personal
    /// files and the process layers; the user-level one without a project.
    /// </summary>
    public ConfigService ConfigOf(string? projectRoot = null)
    {
        if (projectRoot is null && Config is not null)
            return Config;
        List<IConfigStore> stores = [];
        if (!_ignoreAppSettings && _local is not null)
            stores.Add(UserConfigs.StoreOver(CliConfig.Catalog, _local, _secure));
        if (projectRoot is not null)
            stores.AddRange(CliConfig.ProjectStores(projectRoot));
        return new ConfigService(CliConfig.Catalog, stores, _layers);
    }

    /// <summary>One part of the configuration, of the project when one is named.</summary>
    public async Task<T> PartAsync<T>(string? projectRoot = null) where T : class, IBridaVanConfig =>
        (await ConfigOf(projectRoot).LoadAsync().ConfigureAwait(false)).Value.Get<T>();

    /// <summary>The model setup a run of <paramref name="projectRoot"/> reads.</summary>
    public async Task<ModelSetup> ModelSetupAsync(string? projectRoot) =>
        ModelSetup.Of((await ConfigOf(projectRoot).LoadAsync().ConfigureAwait(false)).Value);

    /// <summary>The model a run of <paramref name="projectRoot"/> runs on under <paramref name="entitlement"/>.</summary>
    public async Task<RunModelChoice> RunModelAsync(string? projectRoot, ModelEntitlement entitlement) =>
        RunModelRules.ResolveRun(await ModelSetupAsync(projectRoot).ConfigureAwait(false), entitlement);

    /// <summary>The model one part of the project (<typeparamref name="T"/>) runs on.</summary>
    public async Task<ModelChoice> FeatureModelAsync<T>(string? projectRoot, Func<T, ModelSelection?> selection,
        ModelEntitlement entitlement, string feature) where T : class, IBridaVanConfig
    {
        var config = (await ConfigOf(projectRoot).LoadAsync().ConfigureAwait(false)).Value;
        return RunModelRules.ResolveFeature(ModelSetup.Of(config), selection(config.Get<T>()), entitlement, feature);
    }

    /// <summary>Whether the configured run model is an own one rather than BridaVan Inference.</summary>
    public async Task<bool> OwnModelOnHubAsync(string? projectRoot) =>
        !(await ModelSetupAsync(projectRoot).ConfigureAwait(false)).RunOnInference;

    /// <summary>The licence key stored on this machine; <c>null</c> when none is.</summary>
    public Task<string?> LicenseKeyAsync() => new SecureLicenseKeyStore(Config).ReadAsync();

    /// <summary>The secrets BridaVan Desktop stores for <paramref name="projectRoot"/>; none where it keeps none or they are ignored.</summary>
    public async Task<StoredRunSecrets> SecretsAsync(string projectRoot) =>
        _secure is null || _ignoreAppSettings
            ? new StoredRunSecrets(new Dictionary<string, string>(), [], new Dictionary<string, string>())
            : await StoredRunSecrets.ReadForProjectAsync(_secure, projectRoot).ConfigureAwait(false);

    /// <summary>Applies the configured proxy to every connection the process makes from now on.</summary>
    public Task ApplyProxyAsync() => new NetworkProxyService(Config).InitializeAsync();

    /// <summary>Reports the settings of an earlier version carried over while the configuration was read.</summary>
    public void ReportSeed(CliConsole console)
    {
        foreach (var line in _seed)
            console.Info(line);
    }
}

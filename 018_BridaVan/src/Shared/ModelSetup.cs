using BridaVan.Configuration;

namespace BridaVan.Shared;

public sealed record ModelSetup(GlobalModelConfig Global, RunModelConfig Runs, ProvidersConfig Providers)
{
    public static ModelSetup Defaults { get; } = new(new GlobalModelConfig(), new RunModelConfig(), new ProvidersConfig());

    public static ModelSetup Of(BridaVan.Configuration.Config config) => new(
        config.Get<GlobalModelConfig>(),
        config.Get<RunModelConfig>(),
        config.Get<ProvidersConfig>());

    public ProviderDefinition GlobalProvider => this.Providers.Find(this.Global.Provider);
    public ModelSelection Run => this.Global.Resolve(this.Runs.Selection);
    /// <summary>
    /// True only when the resolved run provider is exactly "bridavan"; a null provider yields false
    /// here.
    /// </summary>
    public bool RunOnInference => this.Run.Provider == "bridavan";
    /// <summary>
    /// A null run provider falls back to "bridavan", so Provider can point there even when
    /// RunOnInference is false.
    /// </summary>
    public ProviderDefinition Provider => this.Providers.Find(this.Run.Provider ?? "bridavan");
    /// <summary>
    /// Falls back to fresh default tuning when no provider was found or it has no tuning.
    /// </summary>
    public TuningConfig RunTuning => this.Provider?.Tuning ?? new TuningConfig();
}

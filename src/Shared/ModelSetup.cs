using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// One read for everything the model menu shows: <c>global.*</c> and <c>runs.*</c> (the models
/// block) and the provider catalog (with its Tuning). <see cref="Defaults"/> is the value when
/// there is no configuration at all; <see cref="Of"/> reads it from a configuration.
/// </summary>
public sealed record ModelSetup(
	GlobalModelConfig Global,
	RunModelConfig Runs,
	ProvidersConfig Providers
) {
	/// <summary>
	/// The three sections are read independently of one another; the Defaults property supplies the
	/// same shape with nothing configured.
	/// </summary>
	public static ModelSetup Of(Config config) => new(
		config.Get<GlobalModelConfig>(),
		config.Get<RunModelConfig>(),
		config.Get<ProvidersConfig>()
	);

	/// <summary>
	/// Built once and shared; every section is its record's parameterless default, matching an
	/// empty configuration.
	/// </summary>
	public static ModelSetup Defaults { get; } = new(new(), new(), new());

	/// <summary>The provider the defaults name, or <c>null</c> when the catalog has no such entry.</summary>
	public ProviderDefinition? GlobalProvider => Providers.Find(Global.Provider);

	/// <summary>The run selection after the defaults were consulted.</summary>
	public ModelSelection Run => Global.Resolve(Runs.Selection);

	/// <summary>Whether the run selection names the inference endpoint's provider.</summary>
	public bool RunOnInference => Run.Provider == "bridavan";

	/// <summary>The provider the run selection names.</summary>
	public ProviderDefinition? Provider => Providers.Find(Run.Provider ?? "bridavan");

	/// <summary>The Tuning of the run's own provider — a default Tuning when that provider is absent.</summary>
	public TuningConfig RunTuning => Provider?.Tuning ?? new TuningConfig();

	/// <summary>The inference endpoint's Tuning, which lives under its <c>bridavan</c> entry.</summary>
	public TuningConfig InferenceTuning => Providers.Find("bridavan")?.Tuning ?? new TuningConfig();
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Shared.Storage;

namespace BridaVan.Shared;

/// <summary>
/// Reads and writes the model a slot uses: the provider definitions and the model selection
/// in the configuration, and for the global slot a validated marker in local storage.
/// </summary>
public sealed class ModelProviderConfig
{
	private const string TrueFlag = "true";
	private const string FalseFlag = "false";
	private const string ValidatedKey = "model_provider_validated";
	private const string ProviderLeaf = ".provider";

	/// <summary>The slot this instance reads and writes.</summary>
	public ModelSlot Slot => _slot;

	/// <summary>The same configuration, read and written for another slot.</summary>
	public ModelProviderConfig For(ModelSlot slot) => new(_config, _local, slot);

	/// <summary>Works on the global slot.</summary>
	public ModelProviderConfig(IConfigService config, ILocalStorage local) : this(config, local, ModelSlot.Global) { }

	private ModelProviderConfig(IConfigService config, ILocalStorage local, ModelSlot slot)
	{
		_config = config;
		_local = local;
		_slot = slot;
	}
	private readonly IConfigService _config;
	private readonly ILocalStorage _local;
	private readonly ModelSlot _slot;

	/// <summary>The configuration section of the global model selection.</summary>
	public const string CheckedKey = "globalModel";

	/// <summary>Loads the configuration and returns the model setup, also when a file does not load.</summary>
	public async Task<ModelSetup> SetupAsync()
	{
		try
		{
			// A load failure is swallowed so the window opens on whatever the configuration
			// service still holds.
			await _config.LoadAsync().ConfigureAwait(false);
		}
		catch (ConfigException)
		{
			// A broken or half written file still lets the dialog open.
		}
		return Current();
	}

	/// <summary>The model this slot resolves to: its own selection over the global one.</summary>
	private ModelSelection Resolved(ModelSetup setup) => setup.Global.Resolve(_slot.Read(_config));

	/// <summary>The global model, the run model and the provider definitions as loaded.</summary>
	private ModelSetup Current() => new(_config.Get<GlobalModelConfig>(), _config.Get<RunModelConfig>(), _config.Get<ProvidersConfig>());

	/// <summary>
	/// Stores the given model: its provider definition with its tuning in the providers
	/// section, and the provider and model id as this slot's selection. Returns what the
	/// slot's write reports as shadowing it.
	/// </summary>
	public async Task<ModelApplied> ApplyAsync(ModelApply apply)
	{
		await _config.LoadAsync().ConfigureAwait(false);
		ModelSetup before = Current();
		if (apply.Opened is { } opened)
			apply = ChangedOnly(apply, opened, SettingsOf(before, Resolved(before), false), _slot.Key);
		ModelApply model = apply;
		string name = ProviderNameOf(model, before);
		// A slot without its own provider follows the global one; the followed definition supplies
		// the host and credentials to keep when the same host is stored under this slot's new
		// name.
		ProviderDefinition? followed = before.Providers.Definitions.GetValueOrDefault(name) ?? FollowedProvider(before);
		ProviderDefinition definition = DefinitionOf(model, followed) with
		{
			Tuning = TuningOf(model.CoordinateSystem, model.UseNativeScreenshot, model.Overrides)
		};
		// The definition is written before the selection, so the selection never names a provider
		// the providers section lacks.
		await _config.ChangeAsync<ProvidersConfig>(p => p with { Definitions = With(p.Definitions, name, definition) }, PersistenceScope.User).ConfigureAwait(false);
		IReadOnlyList<string> shadowed = await _slot.WriteAsync(_config, new ModelSelection { Provider = name, ModelId = Blank(model.ModelId) }).ConfigureAwait(false);
		// An apply that is not validated clears the marker only when it changed something; an
		// apply equal to what is stored keeps an earlier validation.
		if (apply.Validated)
			await MarkValidatedAsync().ConfigureAwait(false);
		else if (Current() != before)
			await MarkUnvalidatedAsync().ConfigureAwait(false);
		// Reports that a credential would be lost: the followed provider had one, the stored
		// definition has none, and the apply neither typed nor dropped one.
		return new ModelApplied(ProviderHosts.HasCredential(followed) && !ProviderHosts.HasCredential(definition) && !EntersCredentials(apply)) { Shadowed = shadowed };
	}

	/// <summary>The provider a slot without a provider of its own follows.</summary>
	private ProviderDefinition? FollowedProvider(ModelSetup before) => _slot.IsGlobal || _slot.Read(_config).Provider is not null ? null : Resolved(before).Provider is { } followed ? before.Providers.Definitions.GetValueOrDefault(followed) : null;

	/// <summary>
	/// The name a model's definition is stored under: the slot's own provider name when the
	/// slot already owns a definition of the same kind, the name the slot derives otherwise.
	/// </summary>
	private string ProviderNameOf(ModelApply apply, ModelSetup before)
	{
		string name = NameOf(apply);
		// The slot's existing name is reused only when the slot owns it and it holds the same kind
		// of definition, so editing an endpoint overwrites in place instead of adding a second
		// entry.
		if (_slot.Read(_config).Provider is { } slot && _slot.Owns(slot) && before.Providers.Definitions.GetValueOrDefault(slot) is { } mine && ConfigVariants.NameOf(mine) == name)
			return slot;
		return _slot.ProviderNameFor(name);
	}

	/// <summary>
	/// What may be stored given what the window was opened on: values left as opened take
	/// the fresh ones, an unchanged connection follows the fresh one.
	/// </summary>
	/// <exception cref="ModelChangedElsewhereException">The connection was changed elsewhere since the window read it while this apply changes it too.</exception>
	private static ModelApply ChangedOnly(ModelApply apply, ModelProviderSettings opened, ModelProviderSettings fresh, string key)
	{
		ModelApply fromOpened = ApplyOf(opened);
		// Typing or dropping a credential counts as a connection change even when provider,
		// endpoint and target are unchanged, so a key is never written onto a connection that
		// changed elsewhere meanwhile.
		bool changed = Connection(apply) != Connection(fromOpened) || EntersCredentials(apply);
		if (changed)
		{
			// Throws only when both sides moved: this apply changed the connection and the stored
			// one no longer matches what the window opened on. A change elsewhere alone is taken
			// over quietly below.
			if (Connection(ApplyOf(fresh)) != Connection(fromOpened))
				throw new ModelChangedElsewhereException(key);
		}
		ModelApply kept = apply;
		// When the window left the connection alone, the fresh connection is kept, so a provider
		// switched elsewhere is not reverted; a fresh inference connection is not copied, and the
		// apply's own connection stays.
		if (!changed && fresh.Provider != ModelProvider.BridaVan)
			kept = apply with { Provider = fresh.Provider, EndpointUrl = fresh.EndpointUrl, BridgeTarget = fresh.BridgeTarget, Vertex = fresh.Vertex };
		// Each field goes through Shown: a value left as opened takes the fresh stored value, an
		// edited one wins. Example: opened 1024, fresh 2048, edited 1024 stores 2048; edited 512
		// stores 512.
		return kept with
		{
			ModelId = Shown(apply.ModelId, opened.ModelId, fresh.ModelId),
			CoordinateSystem = Shown(apply.CoordinateSystem, opened.CoordinateSystem, fresh.CoordinateSystem),
			UseNativeScreenshot = Shown(apply.UseNativeScreenshot, opened.UseNativeScreenshot, fresh.UseNativeScreenshot),
			Overrides = new ModelOverrides(Shown(apply.Overrides.MaxImageEdge, opened.MaxImageEdge, fresh.MaxImageEdge), Shown(apply.Overrides.MaxInputTokens, opened.MaxInputTokens, fresh.MaxInputTokens), Shown(apply.Overrides.TruncationThreshold, opened.TruncationThreshold, fresh.TruncationThreshold))
		};
	}

	private static (ModelProvider Provider, string Endpoint, ModelBridgeTarget Tab, VertexTarget? Vertex) Connection(ModelApply apply) => (apply.Provider, apply.Provider == ModelProvider.Vertex ? "" : apply.EndpointUrl.Trim().TrimEnd('/'), apply.Tab, apply.Vertex);

	/// <summary>The apply that stores the given settings as they are.</summary>
	private static ModelApply ApplyOf(ModelProviderSettings opened) => new(opened.Provider, opened.ModelId, opened.EndpointUrl, opened.BridgeTarget, opened.Vertex) { CoordinateSystem = opened.CoordinateSystem, UseNativeScreenshot = opened.UseNativeScreenshot, Overrides = new ModelOverrides(opened.MaxImageEdge, opened.MaxInputTokens, opened.TruncationThreshold) };

	/// <summary>
	/// The provider definition of an apply, with the typed credentials, or the stored ones
	/// while the host stays the same.
	/// </summary>
	/// <exception cref="ArgumentException">A Vertex AI model lacks its project and location, or another kind its endpoint.</exception>
	private static ProviderDefinition DefinitionOf(ModelApply apply, ProviderDefinition? stored)
	{
		ProviderDefinition window = BareOf(apply) ?? throw new ArgumentException("A Vertex AI model needs its project and location, every other one but Anthropic's and OpenAI's own API its endpoint.", nameof(apply));
		// Stored credentials carry over only to the same host; a changed host never receives a key
		// or credentials meant for another.
		bool key = ProviderHosts.SameHost(stored, window);
		// A typed key wins over the stored one even when the host changed.
		string? apiKey = apply.NewApiKey ?? (key ? ProviderHosts.ApiKeyOf(stored) : null);
		// Vertex AI keeps a credentials path instead of an API key, so it takes a separate path.
		return window is VertexProvider vertex ? vertex with { Credentials = CredentialsOf(apply, stored, key) } : ProviderHosts.WithApiKey(window, apiKey);
	}

	/// <summary>A typed path wins, a dropped one removes the stored one, a changed host drops it.</summary>
	private static string? CredentialsOf(ModelApply apply, ProviderDefinition? stored, bool keep) => apply.NewVertexCredentials ?? (apply.DropVertexCredentials || !keep ? null : (stored as VertexProvider)?.Credentials);

	/// <summary>The provider definition of an apply without credentials or tuning, null when a required endpoint or Vertex AI target is missing.</summary>
	private static ProviderDefinition? BareOf(ModelApply apply)
	{
		if (apply.Provider == ModelProvider.BridaVan)
			return new BridaVanProvider();
		string? endpoint = Blank(apply.EndpointUrl);
		// Every provider but Anthropic talks the OpenAI protocol on the AirGap and Azure targets.
		ModelProtocol protocol = apply.Provider is ModelProvider.Anthropic ? ModelProtocol.Anthropic : ModelProtocol.OpenAI;
		return apply.Tab switch
		{
			ModelBridgeTarget.Vertex => apply.Vertex is { } vertex ? new VertexProvider { Project = vertex.ProjectId, Location = vertex.Location } : null,
			ModelBridgeTarget.AirGap => endpoint is null ? null : new AirGapProvider { Endpoint = endpoint, Protocol = protocol },
			ModelBridgeTarget.Azure => endpoint is null ? null : new AzureProvider { Endpoint = endpoint, Protocol = protocol },
			_ => OtherOf(apply.Provider, endpoint),
		};
	}

	/// <summary>Anthropic's and OpenAI's own API, an OpenAI-compatible endpoint otherwise, null without an endpoint.</summary>
	private static ProviderDefinition? OtherOf(ModelProvider protocol, string? endpoint) => protocol switch
	{
		ModelProvider.Anthropic => new AnthropicProvider { Endpoint = endpoint },
		ModelProvider.OpenAI => new OpenAiProvider { Endpoint = endpoint },
		_ => endpoint is null ? null : new OpenAiCompatibleProvider { Endpoint = endpoint },
	};

	/// <summary>The name of the definition an apply stands for.</summary>
	/// <exception cref="ArgumentException">A Vertex AI model lacks its project and location, or another kind its endpoint.</exception>
	private static string NameOf(ModelApply apply) => ConfigVariants.NameOf(BareOf(apply) ?? throw new ArgumentException("A Vertex AI model needs its project and location, every other one but Anthropic's and OpenAI's own API its endpoint.", nameof(apply)));

	/// <summary>Whether an apply keeps the credentials stored for the given settings: same target, same kind of definition, same host.</summary>
	public static bool KeepsStoredCredentials(ModelProviderSettings stored, ModelApply apply)
	{
		// Inference stores no credentials, and a changed bridge target never keeps them.
		if (stored.Provider == ModelProvider.BridaVan || TargetOf(stored) != apply.Tab)
			return false;
		ProviderDefinition? kept = BareOf(ApplyOf(stored));
		ProviderDefinition? edited = BareOf(apply);
		return edited is not null && kept is not null && ConfigVariants.NameOf(edited) == ConfigVariants.NameOf(kept) && ProviderHosts.SameHost(kept, edited);
	}

	/// <summary>The definitions with one replaced by name.</summary>
	private static IReadOnlyDictionary<string, ProviderDefinition> With(IReadOnlyDictionary<string, ProviderDefinition> definitions, string name, ProviderDefinition definition) => new Dictionary<string, ProviderDefinition>(definitions) { [name] = definition };

	/// <summary>Whether an apply types or drops a credential.</summary>
	private static bool EntersCredentials(ModelApply apply) => apply.NewApiKey is not null || apply.NewVertexCredentials is not null || apply.DropVertexCredentials;

	/// <summary>
	/// The tuning the settings dialog writes: the coordinate grid, the native screenshot
	/// switch, positive limits only, a truncation threshold above 0 and at most 1.
	/// </summary>
	private static TuningConfig TuningOf(CoordinateSystemSetting grid, bool native, ModelOverrides overrides) => new()
	{
		Image = new ImageConfig
		{
			MaxEdge = With(overrides.MaxImageEdge),
			NativeScreenshot = native,
			CoordinateSystem = GridOf(grid),
		},
		Context = new ContextConfig { MaxInputTokens = With(overrides.MaxInputTokens), TruncationThreshold = overrides.TruncationThreshold is > 0 and <= 1 ? overrides.TruncationThreshold : null }
	};

	/// <summary>A positive value, null otherwise.</summary>
	private static int? With(int? value) => value is > 0 ? value : null;

	/// <summary>The bridge target of the settings, Vertex AI for a Vertex AI provider.</summary>
	public static ModelBridgeTarget TargetOf(ModelProviderSettings settings) => settings.Provider != ModelProvider.Vertex ? settings.BridgeTarget : ModelBridgeTarget.Vertex;

	/// <summary>The settings this slot resolves to, validated only on the global slot with its marker set.</summary>
	public async Task<ModelProviderSettings> ReadAsync()
	{
		// SetupAsync is awaited first so the resolved selection reflects a fresh load, even when
		// the file fails to load.
		ModelSetup setup = await SetupAsync().ConfigureAwait(false);
		// The marker counts only on the global slot and compares ignoring case; a missing value
		// reads as not validated.
		bool validated = _slot.IsGlobal && string.Equals(await _local.GetAsync(ValidatedKey).ConfigureAwait(false), TrueFlag, StringComparison.OrdinalIgnoreCase);
		return SettingsOf(setup, Resolved(setup), validated);
	}

	/// <summary>What the window shows for the global model.</summary>
	public static ModelProviderSettings SettingsOf(ModelSetup setup, bool validated) => SettingsOf(setup, setup.Global.Selection, validated);

	/// <summary>What the window shows for the given model.</summary>
	public static ModelProviderSettings SettingsOf(ModelSetup setup, ModelSelection model, bool validated)
	{
		// A selection without a provider shows the inference definition.
		ProviderDefinition? definition = setup.Providers.Find(model.Provider ?? "bridavan");
		TuningConfig tuning = definition?.Tuning ?? new TuningConfig();
		ModelProvider provider = ProviderOf(definition);
		string endpoint = ProviderHosts.EndpointOf(definition) ?? "";
		bool hasKey = ProviderHosts.HasCredential(definition);
		ModelBridgeTarget tab = definition is not null ? definition.Tab : ModelBridgeTarget.Direct;
		// The model id is shown blank for inference, so the window never shows an inference id as
		// a custom model id.
		return new(provider, provider == ModelProvider.BridaVan ? "" : model.ModelId ?? "", endpoint, hasKey, validated, SettingOf(tuning.Image.CoordinateSystem), tuning.Image.MaxEdge, tuning.Image.NativeScreenshot, tuning.Context.MaxInputTokens, tuning.Context.TruncationThreshold, tab, definition is VertexProvider vertex ? new VertexTarget(vertex.Project, vertex.Location) : null);
	}

	/// <summary>
	/// Another slot back to the global model. The global slot back to inference: its provider
	/// definition is removed when it carries its own name and no other model names it, and
	/// the validated marker is cleared.
	/// </summary>
	public async Task ResetAsync()
	{
		await _config.LoadAsync().ConfigureAwait(false);
		if (!_slot.IsGlobal)
		{
			await UseGlobalAsync().ConfigureAwait(false);
			return;
		}
		GlobalModelConfig global = _config.Get<GlobalModelConfig>();
		// The definition is removed only when it sits under its own kind name and no other
		// configuration entry names it, so a slot still using it keeps working after the global
		// reset.
		if (!global.OnInference && _config.Get<ProvidersConfig>().Find(global.Provider) is { } definition && ConfigVariants.NameOf(definition) == global.Provider && !NamedByAnotherModel(global.Provider))
		{
			string name = global.Provider;
			await _config.ChangeAsync<ProvidersConfig>(p => p with { Definitions = p.Definitions.Where(d => d.Key != name).ToDictionary() }, PersistenceScope.User).ConfigureAwait(false);
		}
		// The selection moves to inference after the definition is gone, and the marker is cleared
		// last.
		await UseInferenceAsync().ConfigureAwait(false);
		await MarkUnvalidatedAsync().ConfigureAwait(false);
	}

	/// <summary>Whether this slot follows the global model.</summary>
	public async Task<bool> UsesGlobalAsync()
	{
		await SetupAsync().ConfigureAwait(false);
		// A slot follows the global model only when both its provider and model id are null; a
		// model id alone counts as its own selection.
		return _slot.IsGlobal || _slot.Read(_config) is { Provider: null, ModelId: null };
	}

	/// <summary>A fingerprint of the model this slot resolves to now: provider, model id and definition.</summary>
	public string Shown()
	{
		ModelSelection now = Resolved(Current());
		// The definition is part of the fingerprint, so an endpoint or key change made elsewhere
		// shows as a change even when provider and model id stay the same.
		return $"{now.Provider}|{now.ModelId}|{(now.Provider is { } name ? _config.Get<ProvidersConfig>().Find(name) : null)}";
	}

	/// <summary>Whether a configuration entry other than the global model's names the provider too.</summary>
	private bool NamedByAnotherModel(string provider) => _config.Entries().Any(e => e.Path.EndsWith(ProviderLeaf, StringComparison.Ordinal) && e.Path != $"{CheckedKey}{ProviderLeaf}" && Names(e, provider));
	private static bool Names(ConfigEntry entry, string provider) => entry.Value is JsonValue v && v.TryGetValue<string>(out string? name) && name == provider;

	/// <summary>Clears this slot's own selection so it follows the global model; nothing to do on the global slot.</summary>
	public async Task<IReadOnlyList<string>> UseGlobalAsync()
	{
		if (_slot.IsGlobal)
			return [];
		await _config.LoadAsync().ConfigureAwait(false);
		return await _slot.WriteAsync(_config, new ModelSelection()).ConfigureAwait(false);
	}

	/// <summary>Whether this slot resolves to a provider other than inference.</summary>
	public async Task<bool> UsesOwnModelAsync()
	{
		ModelSetup before = await SetupAsync().ConfigureAwait(false);
		// The provider name compares as "bridavan", the lowercased enum name; a null provider
		// counts as its own model.
		return Resolved(before).Provider != $"{nameof(ModelProvider.BridaVan)}".ToLowerInvariant();
	}

	/// <summary>Sets this slot to inference, keeping the current inference model when it already resolves to one.</summary>
	public async Task UseInferenceAsync()
	{
		ModelSetup before = await SetupAsync().ConfigureAwait(false);
		ModelSelection now = Resolved(before);
		// A slot already on inference through its own selection, or the global slot, is left as it
		// is; a slot that only follows an inference global still gets its own inference selection.
		if (now.Provider == "bridavan" && (_slot.IsGlobal || _slot.Read(_config).Provider is not null))
			return;
		// The current inference model id is kept only when the slot already resolves to inference;
		// otherwise a null id is written.
		string? id = now.Provider == "bridavan" ? BridaVanModels.Current(now.ModelId) : null;
		await _slot.WriteAsync(_config, new ModelSelection { Provider = "bridavan", ModelId = id }).ConfigureAwait(false);
	}

	/// <summary>The API key of the provider this slot resolves to.</summary>
	public async Task<string?> GetApiKeyAsync() => ProviderHosts.ApiKeyOf(await ProviderAsync().ConfigureAwait(false));

	/// <summary>The Vertex AI credentials of the provider this slot resolves to, null for any other provider.</summary>
	public async Task<string?> GetVertexCredentialsAsync() => (await ProviderAsync().ConfigureAwait(false)) is VertexProvider vertex ? vertex.Credentials : null;

	private async Task<ProviderDefinition?> ProviderAsync()
	{
		ModelSetup before = await SetupAsync().ConfigureAwait(false);
		return before.Providers.Find(Resolved(before).Provider ?? "bridavan");
	}

	/// <summary>The inference model this slot resolves to, null when it resolves to another provider.</summary>
	public async Task<string?> GetBridaVanModelIdAsync()
	{
		ModelSetup before = await SetupAsync().ConfigureAwait(false);
		ModelSelection now = Resolved(before);
		return now.Provider == "bridavan" ? BridaVanModels.Current(now.ModelId) : null;
	}

	/// <summary>Sets this slot to the given inference model; a blank id changes nothing.</summary>
	/// <exception cref="ArgumentException">The id names no inference model.</exception>
	public async Task<IReadOnlyList<string>> SetBridaVanModelIdAsync(string modelId)
	{
		if (String.IsNullOrWhiteSpace(modelId))
			return [];
		// A known older id maps to its current one; an unknown id is kept as trimmed and then
		// rejected by the check below.
		string id = BridaVanModels.Current(modelId.Trim()) ?? modelId.Trim();
		if (BridaVanModels.All.All(m => m.Id != id))
			throw new ArgumentException($"'{modelId}' is no model of BridaVan Inference.", nameof(modelId));
		await _config.LoadAsync().ConfigureAwait(false);
		return await _slot.WriteAsync(_config, new ModelSelection { Provider = "bridavan", ModelId = id }).ConfigureAwait(false);
	}

	/// <summary>Marks the global model as validated; other slots keep no marker.</summary>
	public Task MarkValidatedAsync() => _slot.IsGlobal ? _local.SetAsync(ValidatedKey, TrueFlag) : Task.CompletedTask;

	/// <summary>Marks the global model as not validated; other slots keep no marker.</summary>
	public Task MarkUnvalidatedAsync() => _slot.IsGlobal ? _local.SetAsync(ValidatedKey, FalseFlag) : Task.CompletedTask;

	/// <summary>The trimmed value, null when it is blank.</summary>
	private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

	/// <summary>Vertex AI for a Vertex AI definition, the protocol of any other one, inference when there is none.</summary>
	internal static ModelProvider ProviderOf(ProviderDefinition? definition) => definition is VertexProvider ? ModelProvider.Vertex : ProviderHosts.ProtocolOf(definition) ?? ModelProvider.BridaVan;

	/// <summary>The stored coordinate grid of a dialog setting.</summary>
	private static CoordinateGrid GridOf(CoordinateSystemSetting setting) => setting switch
	{
		CoordinateSystemSetting.Pixel => CoordinateGrid.Pixel,
		CoordinateSystemSetting.Grid1000 => CoordinateGrid.Grid1000,
		CoordinateSystemSetting.Normalized => CoordinateGrid.Normalized,
		_ => CoordinateGrid.Auto,
	};

	/// <summary>The dialog setting of a stored coordinate grid.</summary>
	private static CoordinateSystemSetting SettingOf(CoordinateGrid grid) => grid switch
	{
		CoordinateGrid.Pixel => CoordinateSystemSetting.Pixel,
		CoordinateGrid.Grid1000 => CoordinateSystemSetting.Grid1000,
		CoordinateGrid.Normalized => CoordinateSystemSetting.Normalized,
		_ => CoordinateSystemSetting.Auto,
	};

	/// <summary>The edited value when it differs from the one shown, the fresh one otherwise.</summary>
	internal static T Shown<T>(T edited, T shownValue, T freshValue) => EqualityComparer<T>.Default.Equals(edited, shownValue) ? freshValue : edited;
}

using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Shared.Storage;

namespace BridaVan.Shared;

/// <summary>
/// Reads and writes the model provider of the central configuration.
/// </summary>
public sealed class ModelProviderConfig
{
    private const string TrueFlag = "true";
    private const string FalseFlag = "false";

    /// <summary>
    /// Remembers whether the configured model survived a real request.
    /// </summary>
    private const string ValidatedKey = "model_provider_validated";

    public const string CheckedKey = "globalModel";
    private readonly IConfigService _config;
    private readonly ILocalStorage _local;
    private readonly ModelSlot _slot;

    public ModelProviderConfig(IConfigService config, ILocalStorage local)
        : this(config, local, ModelSlot.Global)
    {
    }

    private ModelProviderConfig(IConfigService config, ILocalStorage local, ModelSlot slot)
    {
        _config = config;
        _local = local;
        _slot = slot;
    }

    /// <summary>
    /// The same settings, reading and writing one role instead of the global decision.
    /// </summary>
    public ModelProviderConfig For(ModelSlot slot) => new(_config, _local, slot);

    public ModelSlot Slot => _slot;

    /// <summary>
    /// The slot as written, with the global answer standing in for every part that has none of its own.
    /// </summary>
    private ModelSelection Resolved(ModelSetup setup) => setup.Global.Resolve(_slot.Read(_config));

    /// <summary>
    /// Loads the configuration, going on past an unreadable one, and returns the model setup.
    /// </summary>
    public async Task<ModelSetup> SetupAsync()
    {
        try
        {
            await _config.LoadAsync().ConfigureAwait(false);
        }
        catch (ConfigException)
        {
        }
        return Current();
    }

    private ModelSetup Current() => new(
        _config.Get<GlobalModelConfig>(),
        _config.Get<RunModelConfig>(),
        _config.Get<ProvidersConfig>());

    /// <summary>
    /// Applies the settings, reloading first so contributions added after startup are kept.
    /// </summary>
    public async Task<ModelApplied> ApplyAsync(ModelApply apply)
    {
        // Reloads before reading, so the comparison below and the definitions written back start
        // from the file as it stands now and not from the state at startup.
        await _config.LoadAsync().ConfigureAwait(false);
        // Snapshot kept for three checks: which stored definition the credentials come from,
        // whether anything changed so the validated flag drops, and whether a credential is lost.
        var before = Current();
        // Reapplying a model the form was opened on leaves every value on it as shown, and writes what was changed elsewhere meanwhile back out.
        var applied = apply.Opened is { } opened
            ? ChangedOnly(apply, opened, SettingsOf(before, Resolved(before), false), _slot.Key)
            : apply;
        var name = ProviderNameOf(applied, before);
        // A part with no provider of its own has no stored definition under its new name, so the
        // model it followed supplies the credential to carry over.
        var stored = before.Providers.Definitions.GetValueOrDefault(name) ?? FollowedProvider(before);
        // Tuning always comes from the form and replaces the stored tuning entirely; only the
        // endpoint and credentials are merged with what is stored.
        var definition = DefinitionOf(applied, stored) with
        {
            Tuning = TuningOf(applied.CoordinateSystem, applied.UseNativeScreenshot, applied.Overrides),
        };
        await _config.ChangeAsync<ProvidersConfig>(p => p with
        {
            Definitions = With(p.Definitions, name, definition),
        }, PersistenceScope.User).ConfigureAwait(false);
        // The selection is written after the definition, so it never names a provider that isn't
        // in the catalog yet.
        var shadowed = await _slot.WriteAsync(_config, new ModelSelection
        {
            Provider = name,
            ModelId = Blank(applied.ModelId),
        }).ConfigureAwait(false);
        // A validated apply marks the flag even when nothing changed; otherwise the flag drops
        // only if the write really altered the setup, so saving an untouched form keeps it.
        if (apply.Validated)
        {
            await MarkValidatedAsync().ConfigureAwait(false);
        }
        else if (Current() != before)
        {
            await MarkUnvalidatedAsync().ConfigureAwait(false);
        }
        // True when the stored definition had a credential, the new one has none, and the form
        // neither typed nor dropped one, for example after a host change that let the key go.
        return new ModelApplied(
            ProviderHosts.HasCredential(stored) && !ProviderHosts.HasCredential(definition) && !EntersCredentials(apply))
        {
            Shadowed = shadowed,
        };
    }

    /// <summary>
    /// What a part that follows the shown model already decides, so switching it to keep a credential names what it keeps.
    /// </summary>
    private ProviderDefinition? FollowedProvider(ModelSetup before)
    {
        // Only a part that follows the global model borrows its definition; the global slot and a
        // part with its own provider use their own.
        if (_slot.IsGlobal || _slot.Read(_config).Provider is not null)
        {
            return null;
        }
        var name = Resolved(before).Provider;
        return name is null ? null : before.Providers.Definitions.GetValueOrDefault(name);
    }

    /// <summary>
    /// The definition an opened row writes back to: its own if its name still leads to a definition of the same kind, and the name decided from the form otherwise.
    /// </summary>
    private string ProviderNameOf(ModelApply apply, ModelSetup before)
    {
        var name = NameOf(apply);
        var shown = _slot.Read(_config).Provider;
        // A part only reuses names it owns, so editing it never rewrites a definition another part
        // or the global model uses.
        if (shown is not null && _slot.Owns(shown)
            && before.Providers.Definitions.GetValueOrDefault(shown) is { } stored
            && ConfigVariants.NameOf(stored) == name)
        {
            return shown;
        }
        return _slot.ProviderNameFor(name);
    }

    /// <summary>
    /// The form's fields as the user edited them, set to the configuration's current value where a field was left alone; a connection edited while the configuration's changed elsewhere is refused.
    /// </summary>
    private static ModelApply ChangedOnly(ModelApply apply, ModelProviderSettings opened, ModelProviderSettings fresh, string key)
    {
        var shown = ApplyOf(opened);
        // Entering or dropping a credential counts as a connection edit, even when the endpoint is
        // unchanged.
        bool connection = ConnectionOf(apply) != ConnectionOf(shown) || EntersCredentials(apply);
        // Refused only when the user touched the connection and the stored one moved since the
        // form opened; tuning edits never conflict.
        if (connection && ConnectionOf(ApplyOf(fresh)) != ConnectionOf(shown))
        {
            // Thrown before any write, so a refused apply leaves the configuration untouched.
            throw new ModelChangedElsewhereException(key);
        }
        // A connection left alone takes the one stored now, unless that is BridaVan Inference.
        var based = !connection && fresh.Provider != ModelProvider.BridaVan
            ? apply with
            {
                Provider = fresh.Provider,
                EndpointUrl = fresh.EndpointUrl,
                BridgeTarget = fresh.BridgeTarget,
                Vertex = fresh.Vertex,
            }
            : apply;
        // Each field compares the edit with the value the form opened on: equal means untouched
        // and takes the current value. For example, if it opened at 1024, was left at 1024 and is
        // 2048 now, 2048 is written.
        return based with
        {
            ModelId = Edited(apply.ModelId, opened.ModelId, fresh.ModelId),
            CoordinateSystem = Edited(apply.CoordinateSystem, opened.CoordinateSystem, fresh.CoordinateSystem),
            UseNativeScreenshot = Edited(apply.UseNativeScreenshot, opened.UseNativeScreenshot, fresh.UseNativeScreenshot),
            Overrides = new ModelOverrides(
                Edited(apply.Overrides.MaxImageEdge, opened.MaxImageEdge, fresh.MaxImageEdge),
                Edited(apply.Overrides.MaxInputTokens, opened.MaxInputTokens, fresh.MaxInputTokens),
                Edited(apply.Overrides.TruncationThreshold, opened.TruncationThreshold, fresh.TruncationThreshold)),
        };
    }

    /// <summary>
    /// What decides which model is served; tuning and the global answer are none of its business.
    /// </summary>
    private static (ModelProvider Provider, string EndpointUrl, ModelBridgeTarget Tab, VertexTarget? Vertex) ConnectionOf(ModelApply apply) =>
        (apply.Provider, apply.Provider == ModelProvider.Vertex ? "" : apply.EndpointUrl.Trim().TrimEnd('/'), apply.Tab, apply.Vertex);

    private static ModelApply ApplyOf(ModelProviderSettings opened) => new(opened.Provider, opened.ModelId, opened.EndpointUrl, opened.BridgeTarget, opened.Vertex)
    {
        CoordinateSystem = opened.CoordinateSystem,
        UseNativeScreenshot = opened.UseNativeScreenshot,
        Overrides = new ModelOverrides(opened.MaxImageEdge, opened.MaxInputTokens, opened.TruncationThreshold),
    };

    /// <summary>
    /// The variant for an apply, carrying the API key forward where the endpoint's host is unchanged and none was typed.
    /// </summary>
    private static ProviderDefinition DefinitionOf(ModelApply apply, ProviderDefinition stored)
    {
        var definition = BareOf(apply)
            ?? throw new ArgumentException("A Vertex AI model needs its project and location, every other one but Anthropic's and OpenAI's own API its endpoint.", nameof(apply));
        // A key or credential only carries over to the same host, so a stored secret is never sent
        // to an endpoint the user just typed.
        var keep = ProviderHosts.SameHost(stored, definition);
        // A typed key always wins; a host change without a typed key leaves the key empty.
        var apiKey = apply.NewApiKey ?? (keep ? ProviderHosts.ApiKeyOf(stored) : null);
        return definition is VertexProvider vertex
            ? vertex with { Credentials = CredentialsOf(apply, stored, keep) }
            : ProviderHosts.WithApiKey(definition, apiKey);
    }

    /// <summary>
    /// The credentials a stored Vertex model keeps, replaced, re-targeted or dropped on request. <paramref name="keep"/> says the switch kept its protocol and endpoint, so only then is <see cref="ModelApply.DropVertexCredentials"/> trusted -- a switch elsewhere never writes under a credential it did not name.
    /// </summary>
    private static string? CredentialsOf(ModelApply apply, ProviderDefinition stored, bool keep)
    {
        if (apply.NewVertexCredentials is not null)
        {
            return apply.NewVertexCredentials;
        }
        // When the host is not kept, a stored Vertex credential is dropped, whatever the form
        // asked.
        if (apply.DropVertexCredentials || !keep)
        {
            return null;
        }
        return (stored as VertexProvider)?.Credentials;
    }

    /// <summary>
    /// The endpoint with every credential forgotten; the API key and the Vertex credentials come over separately through <see cref="DefinitionOf"/>. Null for a target without one or a protocol without a form.
    /// </summary>
    private static ProviderDefinition? BareOf(ModelApply apply)
    {
        if (apply.Provider == ModelProvider.BridaVan)
        {
            return new BridaVanProvider();
        }
        var endpoint = Blank(apply.EndpointUrl);
        var protocol = apply.Provider == ModelProvider.Anthropic ? ModelProtocol.Anthropic : ModelProtocol.OpenAiCompatible;
        // For Vertex, AirGap and Azure the tab decides the variant, and the provider only picks
        // the protocol; any other tab falls to OtherOf.
        return apply.Tab switch
        {
            ModelBridgeTarget.Vertex => apply.Vertex is { } vertex
                ? new VertexProvider { Project = vertex.ProjectId, Location = vertex.Location }
                : null,
            ModelBridgeTarget.AirGap => endpoint is null ? null : new AirGapProvider { Endpoint = endpoint, Protocol = protocol },
            ModelBridgeTarget.Azure => endpoint is null ? null : new AzureProvider { Endpoint = endpoint, Protocol = protocol },
            _ => OtherOf(apply.Provider, endpoint),
        };
    }

    /// <summary>
    /// The variant for a protocol without a native target: Anthropic's or OpenAI's own, any other an OpenAI-compatible one, none without an endpoint.
    /// </summary>
    private static ProviderDefinition? OtherOf(ModelProvider protocol, string? endpoint) => protocol switch
    {
        ModelProvider.Anthropic => new AnthropicProvider { Endpoint = endpoint },
        ModelProvider.OpenAI => new OpenAiProvider { Endpoint = endpoint },
        _ => endpoint is null ? null : new OpenAiCompatibleProvider { Endpoint = endpoint },
    };

    /// <summary>
    /// The provider's name in the catalog, derived from what the form says it is: the name of the kind it writes.
    /// </summary>
    private static string NameOf(ModelApply apply) =>
        ConfigVariants.NameOf(BareOf(apply)
            ?? throw new ArgumentException("A Vertex AI model needs its project and location, every other one but Anthropic's and OpenAI's own API its endpoint.", nameof(apply)));

    /// <summary>
    /// Whether an apply keeps the credentials stored for the settings it was opened on: same tab, same kind, same host.
    /// </summary>
    public static bool KeepsStoredCredentials(ModelProviderSettings stored, ModelApply apply)
    {
        // BridaVan Inference has no credentials, and a tab switch changes the variant, so both
        // always answer false.
        if (stored.Provider == ModelProvider.BridaVan || TargetOf(stored) != apply.Tab)
        {
            return false;
        }
        var before = BareOf(ApplyOf(stored));
        var after = BareOf(apply);
        return after is not null && before is not null
            && ConfigVariants.NameOf(after) == ConfigVariants.NameOf(before)
            && ProviderHosts.SameHost(before, after);
    }

    /// <summary>A copy of the providers map with the definition under <paramref name="name"/>.</summary>
    private static IReadOnlyDictionary<string, ProviderDefinition> With(
        IReadOnlyDictionary<string, ProviderDefinition> definitions,
        string name,
        ProviderDefinition definition)
    {
        // Copied so the map passed in is never mutated; an existing entry under the name is
        // replaced.
        return new Dictionary<string, ProviderDefinition>(definitions) { [name] = definition };
    }

    /// <summary>
    /// Whether an apply enters new credentials or drops stored ones.
    /// </summary>
    private static bool EntersCredentials(ModelApply apply) =>
        apply.NewApiKey is not null || apply.NewVertexCredentials is not null || apply.DropVertexCredentials;

    /// <summary>
    /// The tuning of a definition, in the shape its configuration section keeps.
    /// </summary>
    private static TuningConfig TuningOf(CoordinateSystemSetting grid, bool native, ModelOverrides overrides) => new()
    {
        Image = new ImageConfig
        {
            MaxEdge = Positive(overrides.MaxImageEdge),
            NativeScreenshot = native,
            CoordinateSystem = GridOf(grid),
        },
        Context = new ContextConfig
        {
            MaxInputTokens = Positive(overrides.MaxInputTokens),
            TruncationThreshold = overrides.TruncationThreshold is > 0 and <= 1 ? overrides.TruncationThreshold : null,
        },
    };

    /// <summary>Null for no value or one not above 0.</summary>
    private static int? Positive(int? value) => value is > 0 ? value : null;

    /// <summary>
    /// Stores the tuning of the BridaVan Inference service as its whole definition.
    /// </summary>
    public async Task SaveInferenceTuningAsync(bool nativeScreenshot, ModelOverrides overrides)
    {
        await _config.LoadAsync().ConfigureAwait(false);
        // The coordinate system is always Auto here; the form for this service sets only the
        // screenshot and the limits.
        var definition = new BridaVanProvider { Tuning = TuningOf(CoordinateSystemSetting.Auto, nativeScreenshot, overrides) };
        await _config.ChangeAsync<ProvidersConfig>(p => p with
        {
            Definitions = With(p.Definitions, "bridavan", definition),
        }, PersistenceScope.User).ConfigureAwait(false);
    }

    /// <summary>
    /// The native-service tab a settings row places its model under: its provider's bridge target, Vertex AI for a Vertex variant.
    /// </summary>
    public static ModelBridgeTarget TargetOf(ModelProviderSettings settings) =>
        settings.Provider == ModelProvider.Vertex ? ModelBridgeTarget.Vertex : settings.BridgeTarget;

    /// <summary>
    /// Reads the model provider: the shown model and its provider, and what the screens edit.
    /// </summary>
    public async Task<ModelProviderSettings> ReadAsync()
    {
        var setup = await SetupAsync().ConfigureAwait(false);
        // Only the global slot has a validated flag; parts always read false. The comparison
        // ignores case and treats a missing value as false.
        var validated = _slot.IsGlobal
            && string.Equals(await _local.GetAsync(ValidatedKey).ConfigureAwait(false), TrueFlag, StringComparison.OrdinalIgnoreCase);
        return SettingsOf(setup, Resolved(setup), validated);
    }

    /// <summary>
    /// The editor values of the global decision.
    /// </summary>
    public static ModelProviderSettings SettingsOf(ModelSetup setup, bool validated) => SettingsOf(setup, setup.Global.Selection, validated);

    /// <summary>
    /// The editor values a model wells up with: a definition's endpoint and key and tuning, over every field's default.
    /// </summary>
    public static ModelProviderSettings SettingsOf(ModelSetup setup, ModelSelection model, bool validated)
    {
        // No provider means the slot sits on BridaVan Inference.
        var definition = setup.Providers.Find(model.Provider ?? "bridavan");
        var tuning = definition?.Tuning ?? new TuningConfig();
        var provider = ProviderOf(definition);
        return new ModelProviderSettings(
            Provider: provider,
            ModelId: provider == ModelProvider.BridaVan ? "" : model.ModelId ?? "",
            EndpointUrl: ProviderHosts.EndpointOf(definition) ?? "",
            HasApiKey: ProviderHosts.HasCredential(definition),
            Validated: validated,
            CoordinateSystem: SettingOf(tuning.Image.CoordinateSystem),
            MaxImageEdge: tuning.Image.MaxEdge,
            UseNativeScreenshot: tuning.Image.NativeScreenshot,
            MaxInputTokens: tuning.Context.MaxInputTokens,
            TruncationThreshold: tuning.Context.TruncationThreshold,
            BridgeTarget: definition is null ? ModelBridgeTarget.Other : definition.Tab,
            Vertex: definition is VertexProvider vertex
                ? new VertexTarget(vertex.Project, vertex.Location)
                : null);
    }

    /// <summary>
    /// Returns a part to following the global model, and the global model to BridaVan Inference, dropping its definition where no other model names it.
    /// </summary>
    public async Task ResetAsync()
    {
        await _config.LoadAsync().ConfigureAwait(false);
        if (!_slot.IsGlobal)
        {
            await UseGlobalAsync().ConfigureAwait(false);
            return;
        }
        var everything = _config.Get<GlobalModelConfig>();
        // The decision's own definition goes, unless another model still names it.
        if (!everything.OnInference)
        {
            // The definition is removed only if it was stored under its own kind's name and
            // nothing else names it.
            var own = _config.Get<ProvidersConfig>().Find(everything.Provider);
            if (own is not null && ConfigVariants.NameOf(own) == everything.Provider && !NamedByAnotherModel(everything.Provider))
            {
                var leaving = everything.Provider;
                await _config.ChangeAsync<ProvidersConfig>(p => p with
                {
                    Definitions = p.Definitions.Where(d => d.Key != leaving).ToDictionary(),
                }, PersistenceScope.User).ConfigureAwait(false);
            }
        }
        // Writes the selection after the definition removal, then clears the validated flag.
        await UseInferenceAsync().ConfigureAwait(false);
        await MarkUnvalidatedAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Whether this slot follows the configured model.
    /// </summary>
    public async Task<bool> UsesGlobalAsync()
    {
        await SetupAsync().ConfigureAwait(false);
        // A part follows the global model only when both provider and model id are unset.
        return _slot.IsGlobal || _slot is var slot && slot.Read(_config) is { Provider: null, ModelId: null };
    }

    /// <summary>
    /// The model this slot reads, as one string for change detection.
    /// </summary>
    public string Shown()
    {
        var resolved = Resolved(Current());
        // The provider's whole definition and not just its name, so a change to it counts.
        var definition = resolved.Provider is { } name ? _config.Get<ProvidersConfig>().Find(name) : null;
        // The definition's text form joins the string, so two reads differ when any field of it
        // changes.
        return $"{resolved.Provider}|{resolved.ModelId}|{definition}";
    }

    /// <summary>
    /// Whether a provider entry of the configuration other than the global model's names the provider.
    /// </summary>
    private bool NamedByAnotherModel(string provider) =>
        _config.Entries()
            .Any(e => e.Path.EndsWith(ProviderLeaf, StringComparison.Ordinal)
                && e.Path != "globalModel.provider"
                && Names(e, provider));

    private static bool Names(ConfigEntry entry, string provider) =>
        entry.Value is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<string>(out var name) && name == provider;

    /// <summary>
    /// Gives a part back to following the configured model, having written it clear; returns the values the write shadows.
    /// </summary>
    public async Task<IReadOnlyList<string>> UseGlobalAsync()
    {
        if (_slot.IsGlobal)
        {
            return [];
        }
        await _config.LoadAsync().ConfigureAwait(false);
        return await _slot.WriteAsync(_config, new ModelSelection()).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether the slot resolves to a model other than BridaVan Inference.
    /// </summary>
    public async Task<bool> UsesOwnModelAsync()
    {
        var setup = await SetupAsync().ConfigureAwait(false);
        return Resolved(setup).Provider != "bridavan";
    }

    /// <summary>
    /// Points the slot at BridaVan Inference, keeping the model id it already resolves to there; nothing is written when the slot already holds BridaVan Inference itself.
    /// </summary>
    public async Task UseInferenceAsync()
    {
        var setup = await SetupAsync().ConfigureAwait(false);
        var resolved = Resolved(setup);
        var overridden = _slot.IsGlobal || _slot.Read(_config).Provider is not null;
        // The write is skipped only when the slot holds BridaVan Inference itself; a part that
        // just follows it gets its own explicit entry.
        if (resolved.Provider == "bridavan" && overridden)
        {
            return;
        }
        // The model id is kept only when the slot already resolves to BridaVan Inference;
        // otherwise it is null.
        var model = resolved.Provider == "bridavan"
            ? BridaVanModels.Current(resolved.ModelId)
            : null;
        await _slot.WriteAsync(_config, new ModelSelection
        {
            Provider = "bridavan",
            ModelId = model,
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the API key of the provider the decision resolves to.
    /// </summary>
    public async Task<string?> GetApiKeyAsync() => ProviderHosts.ApiKeyOf(await ProviderAsync().ConfigureAwait(false));

    /// <summary>
    /// Reads the Vertex credentials of the provider the decision resolves to, null for every other provider.
    /// </summary>
    public async Task<string?> GetVertexCredentialsAsync() =>
        (await ProviderAsync().ConfigureAwait(false)) is VertexProvider vertex ? vertex.Credentials : null;

    private async Task<ProviderDefinition?> ProviderAsync()
    {
        var setup = await SetupAsync().ConfigureAwait(false);
        return setup.Providers.Find(Resolved(setup).Provider ?? "bridavan");
    }

    /// <summary>
    /// Gets the model id saved for BridaVan Inference, or null if none has been picked.
    /// </summary>
    public async Task<string?> GetBridaVanModelIdAsync()
    {
        var setup = await SetupAsync().ConfigureAwait(false);
        var resolved = Resolved(setup);
        return resolved.Provider == "bridavan" ? BridaVanModels.Current(resolved.ModelId) : null;
    }

    /// <summary>
    /// Saves the model id of the BridaVan Inference provider, leaving the rest untouched.
    /// </summary>
    /// <returns>The values the write shadows.</returns>
    public async Task<IReadOnlyList<string>> SetBridaVanModelIdAsync(string modelId)
    {
        // A blank id writes nothing and shadows nothing.
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return [];
        }
        // The id is mapped through Current first, and the raw trimmed id is used when that gives
        // null; only ids in the list are accepted.
        var id = BridaVanModels.Current(modelId.Trim()) ?? modelId.Trim();
        if (BridaVanModels.All.All(m => m.Id != id))
        {
            throw new ArgumentException($"'{modelId}' is no model of BridaVan Inference.", nameof(modelId));
        }
        await _config.LoadAsync().ConfigureAwait(false);
        return await _slot.WriteAsync(_config, new ModelSelection
        {
            Provider = "bridavan",
            ModelId = id,
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks the configured model as tested on a real request and its answer checked.
    /// </summary>
    public Task MarkValidatedAsync() => _slot.IsGlobal ? _local.SetAsync(ValidatedKey, TrueFlag) : Task.CompletedTask;

    /// <summary>
    /// Marks the configured model as unchecked.
    /// </summary>
    public Task MarkUnvalidatedAsync() => _slot.IsGlobal ? _local.SetAsync(ValidatedKey, FalseFlag) : Task.CompletedTask;

    private const string ProviderLeaf = ".provider";

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The provider a definition is shown as: Vertex AI for a Vertex variant, its protocol's otherwise.
    /// </summary>
    internal static ModelProvider ProviderOf(ProviderDefinition? definition) =>
        definition is VertexProvider ? ModelProvider.Vertex : ProviderHosts.ProtocolOf(definition).GetValueOrDefault();

    private static CoordinateGrid GridOf(CoordinateSystemSetting setting) => setting switch
    {
        CoordinateSystemSetting.Pixel => CoordinateGrid.Pixel,
        CoordinateSystemSetting.Grid1000 => CoordinateGrid.Grid1000,
        CoordinateSystemSetting.Normalized => CoordinateGrid.Normalized,
        _ => CoordinateGrid.Auto,
    };

    private static CoordinateSystemSetting SettingOf(CoordinateGrid grid) => grid switch
    {
        CoordinateGrid.Pixel => CoordinateSystemSetting.Pixel,
        CoordinateGrid.Grid1000 => CoordinateSystemSetting.Grid1000,
        CoordinateGrid.Normalized => CoordinateSystemSetting.Normalized,
        _ => CoordinateSystemSetting.Auto,
    };

    /// <summary>
    /// Takes a field's edit when the user changed it since the settings were read, and the configuration's current value otherwise.
    /// </summary>
    internal static T Edited<T>(T edited, T shownValue, T freshValue) =>
        EqualityComparer<T>.Default.Equals(edited, shownValue) ? freshValue : edited;
}

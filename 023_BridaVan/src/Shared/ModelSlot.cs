using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Shared;

/// <summary>
/// Where a model choice lives in the configuration, and where it is taken from when the choice says nothing.
/// </summary>
public abstract class ModelSlot
{
    /// <summary>
    /// The configuration path the slot's selection is stored under.
    /// </summary>
    public abstract string Key { get; }

    /// <summary>
    /// The selection the slot holds on its own, without any fallback.
    /// </summary>
    public abstract ModelSelection Read(IConfigService config);

    /// <summary>
    /// Stores the selection as it is and returns the lower-priority values the write shadows.
    /// </summary>
    public abstract Task<IReadOnlyList<string>> WriteAsync(IConfigService config, ModelSelection selection);

    /// <summary>
    /// Whether the slot is the global model, which everything else falls back to.
    /// </summary>
    public virtual bool IsGlobal => false;

    /// <summary>
    /// Whether a provider name is one this slot wrote or would have written; everything else is a definition somewhere else that may be another part's.
    /// </summary>
    public virtual bool Owns(string name) => true;

    /// <summary>
    /// The name a model of this kind is stored under: own names keep a provider apart from any other part's.
    /// </summary>
    public virtual string ProviderNameFor(string kind) => kind;

    /// <summary>
    /// A part's own decision, stored under <paramref name="key"/> with its configuration's <paramref name="scope"/>.
    /// </summary>
    public static ModelSlot Of<T>(string key, Func<T, ModelSelection> get, Func<T, ModelSelection, T> set, PersistenceScope? scope = null)
        where T : class, IBridaVanConfig => new PartSlot<T>(key, get, set, scope);

    /// <summary>
    /// The model the run commands start the agent on.
    /// </summary>
    public static ModelSlot Runs { get; } = Of<RunModelConfig>(
        "runs.model",
        runs => runs.Selection,
        (runs, selection) => runs with { Provider = selection.Provider, ModelId = selection.ModelId },
        PersistenceScope.User);

    /// <summary>
    /// The decision everything else falls back to.
    /// </summary>
    public static ModelSlot Global { get; } = new GlobalSlot();

    private sealed class GlobalSlot : ModelSlot
    {
        public override string Key => "globalModel";

        public override bool IsGlobal => true;

        public override ModelSelection Read(IConfigService config) => config.Get<GlobalModelConfig>().Selection;

        public override async Task<IReadOnlyList<string>> WriteAsync(IConfigService config, ModelSelection selection) =>
            (await config.ChangeAsync<GlobalModelConfig>(model => model with
            {
                Provider = selection.Provider ?? "bridavan",
                ModelId = selection.ModelId,
            }, PersistenceScope.User).ConfigureAwait(false)).Shadowed;
    }

    private sealed class PartSlot<T>(string key, Func<T, ModelSelection> get, Func<T, ModelSelection, T> set, PersistenceScope? scope) : ModelSlot
        where T : class, IBridaVanConfig
    {
        public override string Key { get; } = key;

        public override ModelSelection Read(IConfigService config) => get(config.Get<T>());

        public override async Task<IReadOnlyList<string>> WriteAsync(IConfigService config, ModelSelection selection) =>
            (await config.ChangeAsync<T>(part => set(part, selection), scope).ConfigureAwait(false)).Shadowed;

        /// <summary>
        /// A part's own names start with its feature prefix, for example "runs-" for "runs.model",
        /// so it never claims another part's definitions or an unprefixed global one.
        /// </summary>
        public override bool Owns(string name) => name.StartsWith(Feature + "-", StringComparison.Ordinal);

        public override string ProviderNameFor(string kind) => Feature + "-" + kind;

        /// <summary>
        /// The first path segment becomes kebab case, for example "globalModel" gives
        /// "global-model".
        /// </summary>
        private string Feature => Kebab(Key.Split('.')[0]);

        private static string Kebab(string camel)
        {
            var builder = new System.Text.StringBuilder();
            foreach (var character in camel)
            {
                // The hyphen is never put first, so a leading capital gives no leading "-".
                if (char.IsUpper(character) && builder.Length > 0)
                {
                    builder.Append('-');
                }
                builder.Append(char.ToLowerInvariant(character));
            }
            return builder.ToString();
        }
    }
}

/// <summary>
/// The configuration no longer answers the model settings form showed, because something wrote to it while the form was open.
/// </summary>
public sealed class ModelChangedElsewhereException(string section) : ConfigException(
    $"The configuration changed while the model settings were open: '{section}' is not the decision the form edited, so no edit was written.")
{
    /// <summary>
    /// The configuration path of the slot the conflict was found at.
    /// </summary>
    public string Section { get; } = section;
}

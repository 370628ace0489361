using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Shared;

/// <summary>
/// Which model setting a picker edits or a run receives as an override.
/// <para>Global is the shared default; Runs is the per-run override, the only slot a run resolves
/// from; a part is a feature's own model. They are the same shape (an element of the config object
/// the CLI serves) and differ only in where a write lands, so reading, writing and keying a slot
/// are one place each.</para>
/// </summary>
public abstract class ModelSlot
{
    /// <summary>
    /// <para>Its runner flag, minus the <c>--</c>, and the key a scoped defaults file names it by.</para>
    /// </summary>
    public abstract string Key { get; }

    /// <summary>The slot's setting as the configuration has it.</summary>
    public abstract ModelSelection Read(IConfigService config);

    /// <summary>
    /// Stores the setting, changing only the fields the selection names, and names any field a
    /// defaults file still overrides.
    /// <para>A backend is not a field: it is implied by the <see cref="ModelSelection.Provider"/>, so
    /// every write names both at once.</para>
    /// </summary>
    public abstract Task<IReadOnlyList<string>> WriteAsync(IConfigService config, ModelSelection selection);

    /// <summary>
    /// Whether this slot's setting is the one a bridge configuration takes.
    /// </summary>
    public virtual bool IsGlobal => false;

    /// <summary>
    /// Whether a provider named <paramref name="name"/> is this slot's own object.
    /// <para>Every part wires a provider named for its feature, a prefix the others do not share,
    /// so a provider a part edits is not another part's and not the global model's; the global
    /// slot owns what the part prefixes do not claim.</para>
    /// </summary>
    public virtual bool Owns(string name) => true;

    /// <summary>The provider a part names for the <c>kind</c> of a run-model provider it is being offered.</summary>
    /// <remarks>
    /// Only the feature prefix differs from a run provider's name, because the provider is the same
    /// provider wearing the owning part's prefix so its picker does not collide with another part's.
    /// </remarks>
    public virtual string ProviderNameFor(string kind) => kind;

    /// <summary>The shared chat default the top-bar model picker edits.</summary>
    public static ModelSlot Global { get; } = new GlobalSlot();

    /// <summary>The per-run override, the only slot a run resolves its selection from.</summary>
    public static ModelSlot Runs { get; } = Of<RunModelConfig>(
        "runs.model",
        r => r.Selection,
        (r, s) => r with { Provider = s.Provider, ModelId = s.ModelId },
        PersistenceScope.Local);

    /// <summary>A slot over a typed part of the configuration object, sectioned by its key.</summary>
    public static ModelSlot Of<T>(
        string key, System.Func<T, ModelSelection> get,
        System.Func<T, ModelSelection, T> set, PersistenceScope? scope = null)
        where T : class, IBridaVanConfig =>
        new PartSlot<T>(key, get, set, scope);

    /// <summary>
    /// Protected so the only slots are the nested ones built here or through Of, each with its own
    /// write target.
    /// </summary>
    protected ModelSlot()
    { }

    /// <summary>
    /// The one shared chat default that is not a part. It has no defaults file worth correcting
    /// (those scope a part), so only the configuration change is reported.
    /// </summary>
    private sealed class GlobalSlot : ModelSlot
    {
        /// <summary>
        /// This key is the global slot's own; a part's key instead carries its feature as the first
        /// dotted segment.
        /// </summary>
        public override string Key => "globalModel";

        public override bool IsGlobal => true;

        /// <summary>
        /// Reads the global section directly; no mapping delegate is needed because the section's
        /// shape is the selection's.
        /// </summary>
        public override ModelSelection Read(IConfigService config) => config.Get<GlobalModelConfig>().Selection;

        /// <summary>
        /// A null provider is written as "bridavan", so clearing the provider returns the global
        /// model to the built-in backend rather than leaving it unset.
        /// </summary>
        public override async Task<IReadOnlyList<string>> WriteAsync(
            IConfigService config, ModelSelection selection) =>
            (await config.ChangeAsync<GlobalModelConfig>(
                m => m with { Provider = selection.Provider ?? "bridavan", ModelId = selection.ModelId },
                scope: PersistenceScope.Local)
            .ConfigureAwait(false)).Shadowed;
    }

    /// <summary>A feature model: one typed section, one selection, written both however its picker offers it.</summary>
    private sealed class PartSlot<T>(
        string key, System.Func<T, ModelSelection> get,
        System.Func<T, ModelSelection, T> set, PersistenceScope? scope) : ModelSlot
        where T : class, IBridaVanConfig
    {
        /// <summary>The section key the slot reads and writes, as it was given.</summary>
        public override string Key => key;

        /// <summary>
        /// The getter maps the whole typed section to its selection, so a part may keep other
        /// fields beside the model.
        /// </summary>
        public override ModelSelection Read(IConfigService config) => get(config.Get<T>());

        /// <summary>
        /// The setter decides which fields change; the cast is needed because ChangeAsync takes the
        /// config interface. A null scope leaves the choice of scope to the service.
        /// </summary>
        public override async Task<IReadOnlyList<string>> WriteAsync(
            IConfigService config, ModelSelection selection) =>
            (await config.ChangeAsync<T>(
                part => (IBridaVanConfig)set(part, selection), scope: scope)
            .ConfigureAwait(false)).Shadowed;

        /// <summary>
        /// The feature's prefix is the first segment of the section key, in kebab case; a part owns
        /// the providers named with it.
        /// </summary>
        public override bool Owns(string name) => name.StartsWith(Feature + "-", System.StringComparison.Ordinal);

        /// <summary>
        /// For the key "runs.model" and kind "openai" this gives "runs-openai", the same prefix
        /// Owns matches.
        /// </summary>
        public override string ProviderNameFor(string kind) => Feature + "-" + kind;

        /// <summary>
        /// Only the first segment names the feature: "visualCheck.model" gives "visual-check".
        /// </summary>
        private string Feature => Kebab(Key.Split('.')[0]);

        private static string Kebab(string camel)
        {
            StringBuilder feature = new();
            foreach (char c in camel)
            {
                // No hyphen before the first character, so a key that starts upper-case does not
                // yield a leading "-".
                if (char.IsUpper(c) && feature.Length > 0)
                    feature.Append('-');
                // Invariant lowering keeps the prefix stable across the user's culture; a
                // culture-sensitive lower could change a character and break Owns.
                feature.Append(char.ToLowerInvariant(c));
            }
            return feature.ToString();
        }
    }
}

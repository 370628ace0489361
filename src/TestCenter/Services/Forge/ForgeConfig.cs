using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Shared;
using BridaVan.Shared.Storage;

namespace BridaVan.TestCenter.Services.Forge;

/// <summary>The generation model selection; its only field is the shared
/// <see cref="ModelSelection"/>.</summary>
[ConfigKey("forge")]
[Scopes(PersistenceScope.Global, PersistenceScope.Project, Default = PersistenceScope.Global)]
public sealed record ForgeConfig : IConfigPart<BridaVanConfig>
{
    public ModelSelection Model { get; init; } = new();

    /// <summary>The slot of the forge model.</summary>
    public static ModelSlot Slot { get; } = BridaVan.Shared.ModelSlot.Of<ForgeConfig>(
        "forge.model",
        f => f.Model,
        (f, s) => f with { Model = s },
        PersistenceScope.Global);
}

/// <summary>Legacy Forge selection — <c>generation_*</c>, same wire shape
/// as the agent write, so its mapping logic is shared
/// (<see cref="ModelLegacyKeys"/>).</summary>
public sealed class ForgeLegacySettings : ILegacySettings
{
    public const string ChoiceKey = "generation_model_id";
    public const string SameAsTestsKey = "generation_byom_same_as_tests";

    private const string OldBest = "best";
    private const string OldSameAsTests = "same-as-tests";
    private const string OldOwnModel = "byom";
    private const string Prefix = "generation_";

    public System.Type Section => typeof(ForgeConfig);

    /// <summary>
    /// Covers the choice and flag keys plus the shared own-model keys under the generation_ prefix.
    /// </summary>
    public IReadOnlyList<string> LocalKeys =>
        [
            ChoiceKey,
            SameAsTestsKey,
            .. ModelLegacyKeys.LocalKeysOf(Prefix)
        ];

    public IReadOnlyList<string> SecureKeys => ModelLegacyKeys.SecureKeysOf(Prefix);

    public async Task<IBridaVanConfig?> ReadAsync(ILocalStorage local, ISecureStorage secure)
    {
        // Blank or whitespace ids count as absent; others are trimmed before comparison with the
        // sentinels.
        var choice = await local.GetAsync(ChoiceKey).ConfigureAwait(false) is { } id && !string.IsNullOrWhiteSpace(id)
            ? id.Trim()
            : null;
        // Only a case-insensitive "False" counts; a missing key or any other text leaves the
        // same-as-tests default.
        var notSameAsTests = string.Equals(
            await local.GetAsync(SameAsTestsKey).ConfigureAwait(false),
            bool.FalseString,
            System.StringComparison.OrdinalIgnoreCase);
        // An explicit "False" for same-as-tests, or the byom choice, tries the own-model keys
        // first; if they are incomplete, the plain choice decides.
        if (choice == OldOwnModel || notSameAsTests)
        {
            var own = await OwnAsync(local, secure).ConfigureAwait(false);
            if (own is not null)
            {
                return new ForgeConfig { Model = own };
            }
        }
        // No usable choice and no own model means nothing to migrate, so null is returned rather
        // than a default section.
        if (choice == null)
        {
            return null;
        }
        // The three old sentinel values map to an empty selection; any other stored id is treated
        // as a model id of the built-in provider and passed through BridaVanModels.Current.
        return choice switch
        {
            OldBest or OldSameAsTests or OldOwnModel => new ForgeConfig(),
            _ => new ForgeConfig
            {
                Model = new ModelSelection { Provider = "bridavan", ModelId = BridaVanModels.Current(choice) }
            }
        };
    }

    private static async Task<ModelSelection?> OwnAsync(ILocalStorage local, ISecureStorage secure)
    {
        var m = await ModelLegacyKeys.ReadAsync(local, secure, Prefix).ConfigureAwait(false);
        // A stored own-model entry without a definition yields null, so the caller falls through
        // to the plain choice handling.
        return m?.Definition is null
            ? null
            : new ModelSelection { Provider = "forge-" + ConfigVariants.NameOf(m.Definition), ModelId = m.Id };
    }
}

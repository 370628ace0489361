using System.ComponentModel;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// The <c>dreaming</c> configuration section: whether Dreaming is enabled and which model it asks.
/// </summary>
[ConfigKey("dreaming")]
[Scopes(new[] { PersistenceScope.Workspace }, Default = PersistenceScope.Workspace)]
public sealed record DreamingConfig : IConfigPart<BridaVanConfig>, IBridaVanConfig
{
    [Description("Dreaming analyzes this project's runs and proposes edits.")]
    public bool Enabled { get; init; }

    public ModelSelection Model { get; init; } = new();
}

/// <summary>
/// Reads the <c>dreaming_enabled</c> / <c>dreaming_model_id</c> / <c>dreaming_byom_same_as_runs</c> keys
/// stored per project folder, seeds a <see cref="DreamingConfig"/> from them, and deletes the old keys.
/// </summary>
public sealed class DreamingMigration : IConfigMigration<ProjectFolder>
{
    private const string EnabledSuffix = "dreaming_enabled";

    private const string ModelIdSuffix = "dreaming_model_id";

    private const string SameAsRunsSuffix = "dreaming_byom_same_as_runs";

    private const string Yes = "true";

    private const string SameAsRuns = "same-as-runs";

    private const string OwnModel = "byom";

    /// <summary>
    /// Stored <c>dreaming_model_id</c> values that do not name a model of their own.
    /// </summary>
    private static readonly HashSet<string> GlobalModelChoices = new(StringComparer.Ordinal)
    {
        "best",
        OwnModel,
        SameAsRuns,
    };

    public Type Part => typeof(DreamingConfig);

    public async Task<IBridaVanConfig?> ReadAsync(ProjectFolder source, CancellationToken cancellationToken)
    {
        var values = source.UserValues;
        if (values is null)
            return null;

        // Any casing of "true" enables Dreaming; a missing or other value reads as disabled.
        var enabledText = await values.GetAsync(Key(source, EnabledSuffix)).ConfigureAwait(false);
        var enabled = string.Equals(enabledText, Yes, StringComparison.OrdinalIgnoreCase);
        var model = ModelOf(await values.GetAsync(Key(source, ModelIdSuffix)).ConfigureAwait(false));

        // Nothing was stored for this project, so there is no record to write.
        if (!enabled && model is null)
            return null;

        // An enabled project without a specific model gets the default selection.
        return new DreamingConfig { Enabled = enabled, Model = model ?? new ModelSelection() };
    }

    public async Task ForgetAsync(ProjectFolder source, CancellationToken cancellationToken)
    {
        var values = source.UserValues;
        if (values is null)
            return;

        // The same-as-runs key is removed even though reading never looks at it, so every old key
        // is deleted.
        foreach (var suffix in new[] { EnabledSuffix, ModelIdSuffix, SameAsRunsSuffix })
            await values.RemoveAsync(Key(source, suffix)).ConfigureAwait(false);
    }

    /// <summary>
    /// Keys are prefixed by the project root, e.g. root "/p" gives "/p_dreaming_enabled".
    /// </summary>
    private static string Key(ProjectFolder source, string suffix) => $"{source.Root}_{suffix}";

    /// <summary>
    /// <c>null</c> unless the stored choice named a specific model.
    /// </summary>
    private static ModelSelection? ModelOf(string? stored)
    {
        var trimmed = stored?.Trim();
        // Empty, whitespace-only and global choices such as "best" all map to no model.
        if (trimmed is null or [] || GlobalModelChoices.Contains(trimmed))
            return null;

        // The stored id goes through BridaVanModels.Current before being kept as a hub model.
        return new ModelSelection { Provider = "bridavan", ModelId = BridaVanModels.Current(trimmed) };
    }
}

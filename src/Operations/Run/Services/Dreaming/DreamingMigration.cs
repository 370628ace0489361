namespace BridaVan.Operations.Run.Services.Dreaming;

using BridaVan.Configuration;
using BridaVan.Shared;

/// <summary>Folds the legacy per-project <c>runs.dreaming_*</c> rows into <see cref="DreamingConfig"/>.</summary>
/// <remarks>
/// Those rows keyed a project by its folder path, so this source reads them from
/// <see cref="ProjectFolder"/>. App-wide model choices stored beside the per-project model id are
/// not taken as the project's own model.
/// </remarks>
public sealed class DreamingMigration : IConfigMigration<ProjectFolder>
{
    /// <summary>
    /// Each suffix is appended to the project's folder root to form the legacy key.
    /// </summary>
    private const string EnabledSuffix = "dreaming_enabled";
    private const string ModelIdSuffix = "dreaming_model_id";
    private const string SameAsRunsSuffix = "dreaming_byom_same_as_runs";
    private const string Yes = "true";
    private const string SameAsRuns = "same-as-runs";
    private const string OwnModel = "byom";

    /// <summary>
    /// The app-wide choices the legacy store kept beside the per-project model id — none of them is
    /// a project's own model.
    /// </summary>
    private static readonly HashSet<string> GlobalModelChoices =
        new(new[] { "best", OwnModel, SameAsRuns }, StringComparer.Ordinal);

    /// <inheritdoc/>
    public Type Part => typeof(DreamingConfig);

    /// <inheritdoc/>
    public async Task<IBridaVanConfig?> ReadAsync(ProjectFolder source, CancellationToken cancellationToken)
    {
        var values = source.UserValues;
        if (values is null)
        {
            return null;
        }

        // Only a stored "true", in any case, enables; a missing or other value reads as disabled.
        var enabled = string.Equals(
            await values.GetAsync(Key(source, EnabledSuffix)).ConfigureAwait(false),
            Yes,
            StringComparison.OrdinalIgnoreCase);
        var model = ModelOf(await values.GetAsync(Key(source, ModelIdSuffix)).ConfigureAwait(false));
        // Returning null means nothing is migrated for a project that has neither the flag nor a
        // model of its own.
        if (!enabled && model is null)
        {
            return null; // the project never touched Dreaming
        }

        // Enabled with only an app-wide choice stored falls back to a default model selection.
        return new DreamingConfig { Enabled = enabled, Model = model ?? new() };
    }

    /// <inheritdoc/>
    /// <remarks>
    /// The sibling flags go with the model.
    /// </remarks>
    public async Task ForgetAsync(ProjectFolder source, CancellationToken cancellationToken)
    {
        var values = source.UserValues;
        if (values is null)
        {
            return;
        }

        // The same-as-runs flag has no read counterpart but is removed too, so no stray legacy row
        // remains.
        foreach (var suffix in new[] { EnabledSuffix, ModelIdSuffix, SameAsRunsSuffix })
        {
            await values.RemoveAsync(Key(source, suffix)).ConfigureAwait(false);
        }
    }

    /// <summary>Where <c>source</c>’s entries live in the preferences table — the legacy row key.</summary>
    private static string Key(ProjectFolder source, string suffix)
        => source.Root + "_" + suffix;

    /// <summary>
    /// The project’s own model — <c>null</c> when nothing is stored or what is stored is one of the
    /// app-wide choices.
    /// </summary>
    private static ModelSelection? ModelOf(string? stored)
    {
        var model = stored?.Trim();
        // Whitespace-only values count as empty; a real id is mapped through
        // BridaVanModels.Current.
        return string.IsNullOrEmpty(model) || GlobalModelChoices.Contains(model)
            ? null
            : new() { Provider = "bridavan", ModelId = BridaVanModels.Current(model) };
    }
}

using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// In-Flight Guidance's switch, Cadence and the Reviewer's Model.
/// </summary>
[ConfigKey("inFlightGuidance")]
[Scopes(PersistenceScope.Run,
    PersistenceScope.Project,
    PersistenceScope.Profile,
    PersistenceScope.Workspace,
    Default = PersistenceScope.Profile)]
public sealed record InFlightGuidanceConfig : IConfigPart<BridaVanConfig>
{
    public const int DefaultCadence = 20;

    /// <summary>The cadences offered on the settings slider and accepted by project settings.</summary>
    public static readonly IReadOnlyList<int> CadenceStops = [5, 10, 20, 50, 100];

    [Description("In-Flight Guidance: a reviewer inspects the run and may correct it once.")]
    public bool Enabled { get; init; }

    [Description("The reviewer inspects the run every this many executor steps.")]
    [Range(1, int.MaxValue)]
    public int Cadence { get; init; } = DefaultCadence;

    public ModelSelection Model { get; init; } = new();
}

/// <summary>
/// Moves the project's retired utils/inflight.json into InFlightGuidanceConfig:
/// enabled and cadence as they stand, reviewerModelId as a hosted model selection.
/// The retired byomSameAsRuns is not carried, only removed from the file.
/// </summary>
public sealed class InFlightGuidanceMigration : IConfigMigration<ProjectFolder>
{
    public const string RelativePath = "utils/inflight.json";
    private const string EnabledName = "enabled";
    private const string CadenceName = "cadence";
    private const string ModelIdName = "reviewerModelId";
    private const string SameAsRunsName = "byomSameAsRuns";
    private const string OwnModel = "byom";

    public Type Part => typeof(InFlightGuidanceConfig);

    public Task<IBridaVanConfig?> ReadAsync(ProjectFolder source, CancellationToken cancellationToken)
    {
        var file = OldFiles.Read(PathOf(source));
        return Task.FromResult<IBridaVanConfig?>(file is null ? null : Of(file));
    }

    /// <summary>The part the file says, or null when it says nothing but defaults.</summary>
    private static InFlightGuidanceConfig? Of(JsonObject file)
    {
        // Only a JSON boolean true enables. A string "true", a number or any other value reads as
        // false, just like an absent key.
        var enabled = file[EnabledName] is JsonValue draft
            && draft.TryGetValue<bool>(out var draftEnabled)
            && draftEnabled;
        // A cadence below 1, with a fraction, or not a number is dropped, which matches the Range
        // on Cadence. The default of 20 then applies.
        var cadence = CadenceOf(file[CadenceName]);
        // The stored value "byom" yields no hosted selection, and the part then keeps an empty
        // ModelSelection.
        var model = OldFiles.HostedSelection(file[ModelIdName], OwnModel);

        // A file that says only defaults (disabled, no usable cadence, no hosted model) yields
        // null, so nothing is moved into config. ForgetAsync still strips its keys.
        return enabled || cadence is not null || model is not null
            ? new InFlightGuidanceConfig
            {
                Enabled = enabled,
                Cadence = cadence ?? InFlightGuidanceConfig.DefaultCadence,
                Model = model ?? new ModelSelection()
            }
            : null;
    }

    /// <summary>The stored cadence when it is a whole number of at least 1, otherwise null.</summary>
    private static int? CadenceOf(JsonNode? stored) =>
        stored is JsonValue value && value.TryGetValue<int>(out var cadence) && cadence >= 1 ? cadence : null;

    public Task ForgetAsync(ProjectFolder source, CancellationToken cancellationToken)
    {
        // byomSameAsRuns is removed even though it is never read, so the file can be deleted once
        // nothing else is left. Unrelated keys are kept.
        OldFiles.Forget(PathOf(source), EnabledName, CadenceName, ModelIdName, SameAsRunsName);
        return Task.CompletedTask;
    }

    private static string PathOf(ProjectFolder source) => Path.Combine(source.Root, RelativePath);
}

/// <summary>
/// Reading and cleaning up the engine's previously-shipped flat JSON files, shared by
/// the migrations that move their keys into configuration parts.
/// </summary>
internal static class OldFiles
{
    private static readonly System.Text.Json.JsonSerializerOptions Written = new() { WriteIndented = true };

    /// <summary>The file parsed, or null when it is absent or not an object.</summary>
    public static JsonObject? Read(string path)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            // JSON that parses to an array or a scalar becomes null through the as cast.
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>The string the value holds, or null when the node does not hold one.</summary>
    public static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// The hosted selection a stored model id says, or null when the id is missing, blank
    /// or equals notHosted.
    /// </summary>
    public static ModelSelection? HostedSelection(JsonNode? stored, string notHosted) =>
        Text(stored)?.Trim() is { Length: > 0 } modelId && modelId != notHosted
            ? new ModelSelection { Provider = "bridavan", ModelId = modelId }
            : null;

    /// <summary>
    /// Removes the names from the file at the path, deleting the file once it holds
    /// nothing else. Leaves the file untouched when it holds none of the names.
    /// </summary>
    public static void Forget(string path, params string[] names)
    {
        var file = Read(path);
        // Returning early keeps a file that holds none of the names exactly as it was, without
        // reformatting it.
        if (file is null || !System.Linq.Enumerable.Any(names, file.ContainsKey))
            return;

        foreach (var name in names)
            file.Remove(name);

        // Removing the last key deletes the file rather than leaving "{}".
        if (file.Count == 0)
            File.Delete(path);
        else
            File.WriteAllText(path, file.ToJsonString(Written));
    }
}

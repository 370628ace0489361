using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.Shared.Pricing;
using BridaVan.Shared.Runs;

namespace BridaVan.Run.Headless;

using Run = BridaVan.Operations.Run.Services.Runs.Run;

/// <summary>What one headless execution recorded on the run's record: who does the executing and what one model call costs.</summary>
internal sealed class HeadlessRunRecord(RunArgs options, Run run)
{
    /// <summary>The record this execution fills in, handed back to the caller once the run has started.</summary>
    public RunProvenance Provenance => run.Provenance;

    /// <summary>
    /// Records who executes the run and what one model call costs, so the record carries an answer to both questions.
    /// </summary>
    public async Task CaptureAsync(IVlmProvider? provider, string? providerLabel)
    {
        try
        {
            // With no provider the run goes through the hub, so the record names the default model
            // rather than leaving the model empty.
            string modelId = provider?.ModelId ?? BridaVanModels.Default.Id;
            CliConfiguration configuration = options.Configuration;
            CliHubCredentials? hub = configuration.Hub;
            // Hub credentials take precedence: a configured workspace labels the executor even
            // when a local license key exists too.
            string executor = hub is not null
                ? LicenseLabel.Hub(hub.WorkspaceId)
                : LicenseLabel.Local(await LicenseKeyAsync(configuration).ConfigureAwait(false));
            // Provenance is assigned only after every await has succeeded, so a failure part way
            // leaves the earlier record untouched rather than half filled.
            run.Provenance = new RunProvenance(
                modelId,
                providerLabel ?? "BridaVan Hub",
                executor,
                VersionInfo.Sdk((provider?.GetType() ?? typeof(IVlmProvider)).Assembly),
                VersionInfo.App(),
                await RateAsync(configuration, modelId).ConfigureAwait(false));
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // The record is ancillary: a run goes on without it.
        }
    }

    /// <summary>
    /// Records the reviewer's model on a guided run whose review has switched to it, with its rate when the pricing can name one.
    /// </summary>
    /// <remarks>
    /// The action model's provenance stands: the record then says how much was spent and with which model, so that its cost is explained rather than misattributed.
    /// </remarks>
    public async Task CaptureInFlightGuidanceModelAsync(IVlmProvider reviewer)
    {
        try
        {
            // Only the guidance record is replaced; the action model's provenance set by
            // CaptureAsync stays as it was.
            run.GuidanceProvenance = new RunGuidanceProvenance(
                reviewer.ModelId,
                await RateAsync(options.Configuration, reviewer.ModelId).ConfigureAwait(false));
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // Ancillary, as above.
        }
    }

    /// <summary>
    /// The license key of the account the run is executed under, or none.
    /// </summary>
    private static async Task<string?> LicenseKeyAsync(CliConfiguration configuration) =>
        await configuration.LicenseKeyAsync().ConfigureAwait(false);

    /// <summary>
    /// The model's per-token rate in the record's shape, or none when the pricing names no rate for it.
    /// </summary>
    /// <remarks>
    /// A rate can come from the configuration's <c>[local]</c> section.
    /// </remarks>
    private static async Task<TokenRate?> RateAsync(CliConfiguration configuration, string? modelId)
    {
        ModelRate? rate = await PricingAsync(configuration, modelId).ConfigureAwait(false);
        // The four rates are copied field by field, in the same order, into the record's own type,
        // so the record does not hold the pricing type itself.
        return rate is null ? null : new TokenRate(rate.Value.InputPerMTok, rate.Value.OutputPerMTok, rate.Value.CacheWritePerMTok, rate.Value.CacheReadPerMTok);
    }

    /// <summary>
    /// What one model call's <paramref name="usage" /> cost under the model's rate, read from the same pricing as the record, so that a report's total and the record's agree.
    /// </summary>
    public static async Task<decimal?> CostAsync(CliConfiguration configuration, string? modelId, Usage usage)
    {
        // Null when the pricing names no rate for the model: the caller then has no cost, not a
        // cost of zero.
        ModelRate? rate = await PricingAsync(configuration, modelId).ConfigureAwait(false);
        return rate?.Cost(usage.InputTokens, usage.OutputTokens, usage.CacheCreationInputTokens, usage.CacheReadInputTokens);
    }

    /// <summary>
    /// A fresh resolver per call reads the configuration's current local section, so the record's
    /// rate and a report's cost come from the same source.
    /// </summary>
    private static async Task<ModelRate?> PricingAsync(CliConfiguration configuration, string? modelId) =>
        await new ModelPricingResolver(new PricingConfig(configuration.Local)).ResolveAsync(modelId).ConfigureAwait(false);
}

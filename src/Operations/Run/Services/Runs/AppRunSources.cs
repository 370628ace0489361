using BridaVan.AppData.Models;
using BridaVan.AppData.Projects;
using BridaVan.Configuration;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Persistence;
using BridaVan.Shared;
using BridaVan.Shared.Auth;
using BridaVan.Shared.Entitlements;
using BridaVan.Shared.Pricing;
using BridaVan.Shared.Runs;
using BridaVan.Shared.Secrets;
using Microsoft.Extensions.DependencyInjection;
using Secret = BridaVan.Secret;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// The live app's answers to the engine's questions: the model setup, its entitlement, hosted model providers and
/// every credential the agent needs.
/// </summary>
public sealed class AppRunSources(
    TokenProvider tokenProvider,
    WorkspaceState workspace,
    System.IServiceProvider services,
    IConfigService? config = null)
    : IModelHost, IRunSecretsSource
{
    /// <inheritdoc />
    public async Task<ModelSetup> SetupAsync(string? projectRoot, CancellationToken cancellationToken = default)
    {
        // Without a model provider config registered there is nothing to read from, so the run
        // falls back to the default setup.
        if (services.GetService(typeof(ModelProviderConfig)) is not ModelProviderConfig readout)
        {
            return ModelSetup.Defaults;
        }

        // A project other than the one the UI is showing reads its own model setup; for the open project (or none,
        // which the model provider service hands over as an empty root) the app's current choice stands.
        var projects = !string.IsNullOrEmpty(projectRoot) && !IsOpen(projectRoot) ? services.GetService(typeof(IProjectConfigs)) as IProjectConfigs : null;

        // A null projects lookup covers both the open project and a missing IProjectConfigs
        // service; either way the app's current choice is used.
        return projects is null
            ? await readout.SetupAsync()
            : ModelSetup.Of((await projects.LoadForAsync(projectRoot!, cancellationToken)).Value);
    }

    /// <summary>
    /// Whether <paramref name="projectRoot"/> is the project the UI is showing. Without a tracker or an open root,
    /// every project counts as open.
    /// </summary>
    private bool IsOpen(string projectRoot) =>
        services.GetService(typeof(ProjectRootTracker)) is ProjectRootTracker tracker && tracker.Current is { } open
            ? ProjectRoot.Of(open).Equals(ProjectRoot.Of(projectRoot))
            : true;

    /// <inheritdoc />
    public ModelEntitlement Entitlement =>
        services.GetService(typeof(EntitlementService)) is EntitlementService entitlement
            ? entitlement.Current.ToModelEntitlement()
            : ModelEntitlement.Full;

    /// <inheritdoc />
    public IVlmProvider Hosted(string modelId, ImageConfig image)
    {
        // With no hub credentials both parts are empty strings, and the provider is still created
        // with them.
        var (workspaceId, authorization) = Workspace();

        // The session-based authentication provider is passed only when an IAuthSession is
        // registered; otherwise null is passed.
        return VlmProviderFactory.CreateBridaVan(
            workspaceId,
            authorization,
            InferenceConfig.EndpointOf(config),
            modelId,
            services.GetService(typeof(IAuthSession)) is IAuthSession auth ? new AuthSessionAuthenticationProvider(auth) : null,
            image: image);
    }

    /// <inheritdoc />
    public ModelAccess AccessOf(string providerLabel) => new(
        RunModelRules.ProviderName(providerLabel),
        providerLabel is "BridaVan Hub"
            ? "Your session has most likely expired. Sign out and sign in again, then start the run once more."
            : $"Check its credentials under Settings → Account → BridaVan Model, then start the run once more.");

    /// <inheritdoc />
    public Task NoteModelAsync(Run run, ResolvedModel model) => CaptureProvenanceAsync(run, model, Workspace().WorkspaceId);

    /// <inheritdoc />
    public async Task NoteReviewerAsync(Run run, IVlmProvider? reviewer)
    {
        // Without a reviewer the run's guidance provenance is left as it was rather than cleared.
        if (reviewer is not null)
        {
            run.GuidanceProvenance = await CaptureGuidanceProvenanceAsync(reviewer);
        }
    }

    /// <inheritdoc />
    public async Task<RunSecrets> ReadAsync(Run run, CancellationToken cancellationToken = default)
    {
        var (values, secrets, authenticators) = await ResolveSecretsAsync();

        return new(values, secrets, authenticators);
    }

    /// <summary>The running workspace's identity, even when it differs from the one the UI is showing.</summary>
    private (string WorkspaceId, string Authorization) Workspace()
    {
        // The credentials come from the workspace state and the token provider, not from the
        // project the UI currently shows.
        var credentials = HubCredentials.Current(workspace, tokenProvider);

        return credentials is null ? ("", "") : (credentials.WorkspaceId, credentials.AuthorizationHeader);
    }

    /// <summary>Reads every credential the project has stored; only the agent-visible ones with a value become secrets.</summary>
    private async Task<(Dictionary<string, string> Values, List<Secret> Secrets, Dictionary<string, string> Authenticators)> ResolveSecretsAsync()
    {
        // Without a secret store the run gets empty values, secrets and authenticators instead of
        // failing.
        if (services.GetService(typeof(ISecretStore)) is not ISecretStore store)
        {
            return (new(), [], new());
        }

        var stored = await StoredRunSecrets.ReadAsync(store);

        // Names are matched case-insensitively, so a credential stored as "Password" is found by a
        // lookup for "password".
        var values = new Dictionary<string, string>(stored.Values, StringComparer.OrdinalIgnoreCase);

        // A stored credential becomes a secret only if it is agent-visible and its value is
        // non-empty; hidden or blank ones stay in the values map alone.
        var secrets = stored.Infos
            .Where(i => i.AgentVisible && values.TryGetValue(i.Name, out var v) && v.Length > 0)
            .Select(i => new Secret(i.Name, values[i.Name], i.Description))
            .ToList();

        return (values, secrets, new(stored.Authenticators, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Records the grader's model and, when it is priced, its rate.</summary>
    private async Task<RunGuidanceProvenance?> CaptureGuidanceProvenanceAsync(IVlmProvider reviewer)
    {
        try
        {
            // An unpriced model, or a missing pricing resolver, yields a null rate, and the
            // reviewer's model ID is still recorded.
            var rate = services.GetService(typeof(ModelPricingResolver)) is ModelPricingResolver pricing
                ? await pricing.ResolveAsync(reviewer.ModelId) : null;

            return new(reviewer.ModelId, rate?.ToTokenRate());
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Not recorded — the run itself is unaffected.
            return null;
        }
    }

    /// <summary>
    /// Records which model this run was done by, its provider, which license, which tool versions, and the
    /// catalogue rate at that moment.
    /// </summary>
    private async Task CaptureProvenanceAsync(Run run, ResolvedModel model, string workspaceId)
    {
        try
        {
            // The resolved model's own ID wins; the provider's ID is used only when the resolved
            // one is null.
            var modelId = model.ModelId ?? model.Provider.ModelId;

            // Without an entitlement service the key suffix is empty, so a local license label
            // carries no key digits.
            var keyLast4 = services.GetService(typeof(EntitlementService)) is EntitlementService entitlement
                ? await entitlement.LicenseKeyLast4Async()
                : "";

            // A non-empty workspace ID means a hub license; otherwise the local license key is
            // used.
            var license = !string.IsNullOrEmpty(workspaceId)
                ? LicenseLabel.Hub(workspaceId) : LicenseLabel.Local(keyLast4);

            var rate = services.GetService(typeof(ModelPricingResolver)) is ModelPricingResolver pricing
                ? await pricing.ResolveAsync(modelId) : null;

            run.Provenance = new(
                modelId,
                model.ProviderLabel,
                license,
                VersionInfo.Sdk(model.Provider.GetType().Assembly),
                VersionInfo.App(),
                rate?.ToTokenRate());
        }
        catch (Exception ex) when (Boundary.Tolerates(ex)) { /* not recorded — the run itself is unaffected */ }
    }
}

/// <summary>
/// The bearer a hosted model authenticates with, from the session the app is signed in with. If no valid token can
/// be had, asking throws an authentication error telling the user to sign in again.
/// </summary>
public sealed class AuthSessionAuthenticationProvider(IAuthSession auth) : IVlmAuthenticationProvider
{
    public async ValueTask<IReadOnlyDictionary<string, string>> GetHeadersAsync(CancellationToken cancellationToken = default)
    {
        // A null token throws rather than sending a request with no Authorization header.
        if (await auth.GetValidAccessTokenAsync() is not { } token)
        {
            throw new AuthenticationException(
                "Your BridaVan session expired and could not be renewed. Sign in again to continue.",
                null, null, null);
        }

        return new Dictionary<string, string> { ["Authorization"] = AuthHeader.Normalize(token) };
    }
}

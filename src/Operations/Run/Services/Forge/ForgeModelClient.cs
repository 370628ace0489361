using BridaVan.Configuration;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Projects.Ports;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// The one path a Forge call travels to a model: resolve which one it will ask, send a
/// <em>plain</em> (tool-free) request to its provider, and convert the answer into a
/// <see cref="ForgeReply"/>.
/// <para>
/// The model used is what the tester configured for the Forge capability
/// (<see cref="ForgeConfig.Model"/>), resolved through <see cref="ModelProviderService"/>.
/// </para>
/// </summary>
/// <seealso cref="ForgeExchange"/>
/// <seealso cref="ModelProviderService"/>
public sealed class ForgeModelClient : IForgeModelClient {
    /// <summary>
    /// The larger token budget for producing a file rather than a verdict.
    /// </summary>
    public const int ArtifactMaxTokens = 16384;

    /// <summary>
    /// The config service is optional; without it the default ForgeConfig model selection is used.
    /// </summary>
    private readonly ModelProviderService _models;
    private readonly IForgeEntitlements _entitlements;
    private readonly IConfigService? _config;
    private const string Feature = "Forge";

    public ForgeModelClient(
        ModelProviderService models,
        IForgeEntitlements entitlements,
        IConfigService? config = null
    ) {
        _models = models;
        _entitlements = entitlements;
        _config = config;
    }

    public async Task<ForgeReply> CompleteAsync(IReadOnlyList<Message> messages, string system,
        int? maxTokens = null, CancellationToken cancellationToken = default
    ) {
        // This check runs before any configuration load or model resolution, so a user with no
        // model available fails fast with a message that names both remedies.
        RequireModel();

        var resolved = await ResolveModelAsync(cancellationToken);
        var hub = IsHub(resolved.ProviderLabel);

        // Images are fitted on every call, so a conversation replayed across rounds gets its
        // screenshots reshaped each time.
        var response = await resolved.Provider.CreateMessageAsync(
            new CreateMessageRequest {
                Messages = [.. ForgeImages.Fit(messages, resolved.Own?.MaxImageEdge ?? ForgeImages.DefaultMaxEdge)],
                System = string.IsNullOrWhiteSpace(system) ? null : new ActSystemPrompt { Prompt = system },

                // Only sent to the Hub; elsewhere the provider's own budget applies.
                MaxTokens = EffectiveMaxTokens(hub, maxTokens)
            },
            cancellationToken);

        // Only text blocks are kept; a reply with no content becomes an empty string, which
        // ParseVerdict then rejects.
        var text = string.Concat(response.Content?.OfType<TextBlock>()
            .Select(b => b.Text) ?? []).Trim();
        // A missing usage report is priced as zero tokens rather than failing the call.
        var tokens = response.Usage ?? Usage.Zero;
        return new ForgeReply(
            text,
            tokens.InputTokens,
            tokens.OutputTokens,
            tokens.CacheCreationInputTokens,
            tokens.CacheReadInputTokens,
            ModelId: resolved.ModelId ?? resolved.Provider.ModelId,
            ModelLabel: resolved.ProviderLabel,
            StopReason: response.StopReason);
    }

    /// <summary>
    /// Resolves the model configured for the Forge feature.
    /// </summary>
    private async Task<ResolvedModel> ResolveModelAsync(CancellationToken cancellationToken) {
        var config = _config;
        // Configuration is reloaded on every call, so a model changed in settings applies to the
        // next Forge without a restart.
        if (config is not null) await LoadQuietlyAsync(config);
        var selection = (config?.Get<ForgeConfig>() ?? new ForgeConfig()).Model;
        return await _models.ForFeatureAsync(selection, Feature, cancellationToken: cancellationToken);
    }

    private static async Task LoadQuietlyAsync(IConfigService config) {
        try {
            await config.LoadAsync();
        } catch (ConfigException) {
            // A damaged configuration must not stop a Forge.
        }
    }

    /// <summary>
    /// Whether the provider is the Hub, the only one the requested token budget is sent to.
    /// </summary>
    internal static bool IsHub(string providerLabel) => providerLabel == "BridaVan Hub";

    /// <summary>
    /// The requested token budget on the Hub; no budget anywhere else.
    /// </summary>
    internal static int? EffectiveMaxTokens(bool onHub, int? requested) => onHub ? requested : null;

    /// <summary>
    /// Fails when no model is available at all, naming both ways to get one.
    /// </summary>
    private void RequireModel() {
        if (_entitlements.HasModel) return;
        throw new InvalidOperationException(
            "No model is available — sign in to a workspace or configure a model provider first.");
    }
}

using System.Threading;
using System.Threading.Tasks;
using BridaVan.Messages;

namespace BridaVan.Models;

/// <summary>
///     A <c>/v1/messages</c>-compatible VLM backend. Also accepts a caller-supplied custom
///     implementation — the agent loop talks only to this seam.
/// </summary>
public interface IVlmProvider
{
    /// <summary>
    /// The default members below can only be reached through the interface type. Vision builds a
    /// new ModelVision on every access from the current CoordinateSpace and ImageScaler.
    /// </summary>
    string ModelId { get; }

    /// <summary>
    /// The agent loop sends every model request through this method. Implementations receive the
    /// caller's cancellation token.
    /// </summary>
    Task<Message> CreateMessageAsync(
        CreateMessageRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    ///     The same call, telling <paramref name="onRetry"/> of each retry the provider's retry
    ///     pipeline makes (attempt, reason, delay).
    /// </summary>
    async Task<Message> CreateMessageAsync(
        CreateMessageRequest request,
        System.Action<int, string, System.TimeSpan> onRetry,
        CancellationToken cancellationToken = default)
    {
        using var observation = Retry.RetryReports.Observe(onRetry);
        return await CreateMessageAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     USD token pricing for <see cref="ModelId"/>, or <c>null</c> if unknown.
    /// </summary>
    ModelPricing? Pricing => null;

    /// <summary>
    ///     Coordinate convention this model emits in. Providers default to
    ///     <see cref="PixelCoordinateSpace.Instance"/>.
    /// </summary>
    VlmCoordinateSpace CoordinateSpace => PixelCoordinateSpace.Instance;

    /// <summary>
    ///     Pre-resize policy applied to screenshots before they reach the model. Providers
    ///     default to <see cref="ContainedImageScaler.Default"/>.
    /// </summary>
    IImageScaler ImageScaler => ContainedImageScaler.Default;

    /// <summary>
    ///     Single object the SDK reads so vision is consistently <c>(coordinate convention +
    ///     preprocessing)</c>. The default bundles <see cref="CoordinateSpace"/> with
    ///     <see cref="ImageScaler"/>; providers override these rather than the bundles.
    /// </summary>
    ModelVision Vision => new(CoordinateSpace, ImageScaler);

    /// <summary>
    ///     Provider-specific system-prompt augmentation. The default is a no-op.
    /// </summary>
    SystemPrompt AugmentSystemPrompt(SystemPrompt system) => system;
}

using BridaVan.Messages;

namespace BridaVan.Models;

public interface IVlmProvider
{
    string ModelId { get; }

    /// <summary>
    /// Defaults are no pricing, pixel coordinates, 1024x768 contained scaling and an unchanged
    /// system prompt.
    /// </summary>
    ModelPricing? Pricing => null;

    VlmCoordinateSpace CoordinateSpace => PixelCoordinateSpace.Instance;

    IImageScaler ImageScaler => ContainedImageScaler.Default;

    Task<Message> CreateMessageAsync(CreateMessageRequest request, CancellationToken cancellationToken = default);

    SystemPrompt AugmentSystemPrompt(SystemPrompt system) => system;
}

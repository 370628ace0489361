using System.Diagnostics;
using System.Text.Json;
using BridaVan.Messages;
using BridaVan.Models;

namespace BridaVan.Conversations;

/// <summary>
/// The single chokepoint through which the agent talks to the model: wraps the
/// provider call, and raises the model hooks around it (<c>OnModelRequest</c>
/// before the attempt, <c>OnModelRetry</c> for each retry the provider makes,
/// <c>OnModelResponse</c> once it has completed, <c>OnModelError</c> if it
/// failed). Retrying is the provider's concern. The model id is the configured
/// one.
/// </summary>
internal static class ModelCall
{
    /// <summary>
    /// Latency is measured across the whole provider call, so it includes every retry and its
    /// delay.
    /// </summary>
    public static async Task<Message> SendAsync(
        IVlmProvider provider,
        CreateMessageRequest request,
        AgentHookSet hooks,
        CancellationToken cancellationToken)
    {
        var modelId = provider.ModelId;
        hooks.Raise(sink => sink.OnModelRequest(modelId));

        var start = Stopwatch.GetTimestamp();
        try
        {
            var response = await provider.CreateMessageAsync(
                request,
                (attempt, reason, delay) => hooks.Raise(sink => sink.OnModelRetry(attempt, reason, delay)),
                cancellationToken).ConfigureAwait(false);
            var latency = Stopwatch.GetElapsedTime(start);
            var stopReason = response.StopReason is { } reason ? StopReasonWire(reason) : null;
            hooks.Raise(sink => sink.OnModelResponse(
                modelId, response.Usage, latency, stopReason));
            return response;
        }
        catch (Exception exception)
        {
            // Cancellation lands here too, so OnModelError also fires for a cancelled call; the
            // bare throw keeps the original stack.
            hooks.Raise(sink => sink.OnModelError(exception));
            throw;
        }
    }

    /// <summary>
    /// Serialized as a JSON string literal, so trimming the quotes leaves the wire name.
    /// </summary>
    private static string StopReasonWire(StopReason reason) =>
        JsonSerializer.Serialize(reason, BridaVanJsonContext.Default.StopReason).Trim('"');
}

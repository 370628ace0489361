using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using BridaVan.Telemetry;

namespace BridaVan.Telemetry;

/// <summary>
/// Sends telemetry events to Segment via a single background worker. Events are
/// batched (up to <see cref="MaxBatchSize"/> items per request) and delivered in
/// order to the write-only <c>/v1/batch</c> endpoint with HTTP Basic authentication.
/// </summary>
public sealed class SegmentProcessor : ITelemetryProcessor, IAsyncDisposable
{
    /// <summary>
    /// Maximum number of payloads sent in one <c>/v1/batch</c> request. Also the
    /// base, in milliseconds, of the doubling retry backoff.
    /// </summary>
    private const int MaxBatchSize = 100;

    private readonly SegmentOptions _options;
    private readonly HttpClient _httpClient;
    private readonly Uri _batchUri;
    private readonly AuthenticationHeaderValue _authorization;
    private readonly Channel<QueueItem> _queue;
    private readonly Task _worker;

    public SegmentProcessor(SegmentOptions? options = null)
        : this(options, handler: null)
    {
    }

    /// <summary>
    /// Test constructor: an optional <paramref name="handler"/> intercepts outbound
    /// requests (e.g. a fake handler asserting request shape and retry counts).
    /// </summary>
    internal SegmentProcessor(SegmentOptions? options, HttpMessageHandler? handler)
    {
        _options = options ?? new SegmentOptions();
        _httpClient = handler is null ? new HttpClient() : new HttpClient(handler);
        _httpClient.Timeout = _options.Timeout;
        // An absolute path replaces any path on ApiUrl, so only scheme, host and port come from
        // the options.
        _batchUri = new Uri(_options.ApiUrl, "/v1/batch");

        // Basic auth sends the write key as the user name with an empty password, "key:".
        var authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(_options.WriteKey + ":"));
        _authorization = new AuthenticationHeaderValue("Basic", authToken);

        _queue = Channel.CreateUnbounded<QueueItem>(new UnboundedChannelOptions
        {
            SingleReader = true,
        });
        // The worker starts here, so every instance owns a background task until DisposeAsync is
        // called.
        _worker = Task.Run(ProcessQueueAsync);
    }

    public void RecordEvent(string name, JsonObject attributes, TelemetryContext context)
    {
        try
        {
            var payload = BuildTrackPayload(name, attributes, context);
            // TryWrite returns false once the writer is completed, so events recorded after
            // DisposeAsync are dropped silently.
            _queue.Writer.TryWrite(new QueueItem(payload, FlushSignal: null));
        }
        catch (Exception)
        {
            // Telemetry failures must never affect normal SDK operation.
        }
    }

    public async ValueTask FlushAsync(CancellationToken cancellationToken = default)
    {
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // After dispose the write fails and the flush returns at once instead of waiting on a
        // worker that has exited.
        if (!_queue.Writer.TryWrite(new QueueItem(Payload: null, FlushSignal: signal)))
        {
            return;
        }

        // Cancellation only stops this wait; the flush marker stays queued and the worker still
        // sends the batch.
        await signal.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // The worker drains everything already queued before exiting.
        _queue.Writer.TryComplete();
        try
        {
            await _worker.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Never propagate telemetry failures out of teardown.
        }

        _httpClient.Dispose();
    }

    private static JsonObject BuildTrackPayload(string name, JsonObject attributes, TelemetryContext context)
    {
        var properties = new JsonObject
        {
            ["attributes"] = attributes.DeepClone(),
            ["context"] = new JsonObject
            {
                ["os"] = new JsonObject
                {
                    ["name"] = context.Os.Name,
                    ["version"] = context.Os.Version,
                    ["release"] = context.Os.Release,
                },
                ["platform"] = new JsonObject
                {
                    ["arch"] = context.Platform.Arch,
                    ["dotnet_version"] = context.Platform.DotnetVersion,
                },
                ["session_id"] = context.SessionId,
                ["call_stack"] = new JsonArray(
                    [.. context.CallStack.Select(id => (JsonNode?)id)]),
            },
        };

        var payload = new JsonObject
        {
            ["type"] = "track",
            ["messageId"] = Guid.NewGuid().ToString(),
            ["anonymousId"] = context.AnonymousId,
            ["event"] = name,
            ["properties"] = properties,
            ["context"] = new JsonObject
            {
                ["app"] = new JsonObject
                {
                    ["name"] = context.App.Name,
                    ["version"] = context.App.Version,
                },
                ["groupId"] = context.GroupId,
                ["os"] = new JsonObject
                {
                    ["name"] = context.Os.Name,
                    ["version"] = context.Os.Version,
                },
                ["device"] = context.Device is { } device
                    ? new JsonObject { ["id"] = device.Id }
                    : null,
                ["library"] = new JsonObject
                {
                    ["name"] = "bridavan-dotnet-sdk",
                    ["version"] = App.AppVersion.Version,
                },
            },
            ["timestamp"] = UtcNowIso8601(),
        };
        if (context.UserId is { } userId)
        {
            payload["userId"] = userId;
        }

        return payload;
    }

    private async Task ProcessQueueAsync()
    {
        var reader = _queue.Reader;
        var batch = new List<JsonNode>();

        while (true)
        {
            // Drain whatever is already queued, batch by batch, preserving order.
            while (reader.TryRead(out var item))
            {
                // The payload is checked first, so each queue item is either an event or a flush
                // marker.
                if (item.Payload is { } payload)
                {
                    batch.Add(payload);
                    if (batch.Count >= MaxBatchSize)
                    {
                        await SendBatchAsync(batch).ConfigureAwait(false);
                    }
                }
                else if (item.FlushSignal is { } signal)
                {
                    // Everything queued before the marker has been batched already, so completing
                    // the signal here means earlier events were sent or dropped after retries.
                    await SendBatchAsync(batch).ConfigureAwait(false);
                    signal.TrySetResult();
                }
            }

            // Nothing queued: push out the partial batch while idle, then wait
            // for more work (or graceful completion on DisposeAsync).
            await SendBatchAsync(batch).ConfigureAwait(false);
            // This returns false only after TryComplete once the channel is empty, which ends the
            // loop.
            if (!await reader.WaitToReadAsync().ConfigureAwait(false))
            {
                break;
            }
        }

        await SendBatchAsync(batch).ConfigureAwait(false);
    }

    private async Task SendBatchAsync(List<JsonNode> batch)
    {
        if (batch.Count == 0)
        {
            return;
        }

        var envelope = new JsonObject
        {
            ["batch"] = new JsonArray([.. batch]),
            ["sentAt"] = UtcNowIso8601(),
        };
        // The batch is cleared before sending, so a batch that fails after all retries is lost
        // rather than resent.
        batch.Clear();

        var json = envelope.ToJsonString();
        // The loop makes MaxRetries + 1 attempts in total.
        for (var attempt = 0; attempt <= _options.MaxRetries; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _batchUri)
                {
                    Headers = { Authorization = _authorization },
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                };

                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return;
                }

                var statusCode = (int)response.StatusCode;
                if (statusCode >= 400 && statusCode < 500)
                {
                    // Client errors will not heal on retry: drop the batch.
                    break;
                }
                // 5xx: fall through to a backoff retry.
            }
            catch (Exception)
            {
                // Network/transport failure: retry below with backoff.
            }

            if (attempt < _options.MaxRetries)
            {
                // The delay is 100 ms times 2^attempt, so with 3 retries the waits are 100, 200
                // and 400 ms.
                await Task.Delay(TimeSpan.FromMilliseconds(MaxBatchSize * (1 << attempt))).ConfigureAwait(false);
            }
        }
    }

    private static string UtcNowIso8601() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

    private readonly record struct QueueItem(JsonNode? Payload, TaskCompletionSource? FlushSignal);
}

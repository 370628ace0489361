// Stand-in for the PostHog .NET client: queues captured events and sends them in batches to the configured host's
// /batch/ endpoint (PostHog's capture API), each passed through BeforeSend first. Written from BridaVan's calls.
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PostHog.Api;
using PostHog.Config;

namespace PostHog.Config
{
    /// <summary>Where and how the client sends.</summary>
    public sealed class PostHogOptions
    {
        public string? ProjectToken { get; set; }
        public Uri HostUrl { get; set; } = new("https://us.i.posthog.com");
        public bool IsServer { get; set; } = true;
        public int MaxQueueSize { get; set; } = 1000;
        public int MaxRetries { get; set; } = 3;
        public int FlushAt { get; set; } = 20;
        /// <summary>Sees each event last before it leaves; null drops it.</summary>
        public Func<CapturedEvent, CapturedEvent?>? BeforeSend { get; set; }
    }
}

namespace PostHog.Api
{
    /// <summary>One event as it is sent.</summary>
    public sealed class CapturedEvent(string eventName, string distinctId, Dictionary<string, object?> properties, DateTimeOffset timestamp)
    {
        [JsonPropertyName("event")] public string EventName { get; } = eventName;
        [JsonPropertyName("distinct_id")] public string DistinctId { get; } = distinctId;
        [JsonPropertyName("properties")] public Dictionary<string, object?> Properties { get; } = properties;
        [JsonPropertyName("timestamp")] public DateTimeOffset Timestamp { get; } = timestamp;
        [JsonPropertyName("type")] public string Type => "capture";
    }
}

namespace PostHog
{
    /// <summary>The groups (by type) an event belongs to.</summary>
    public sealed class GroupCollection : Dictionary<string, string>;

    /// <summary>Captures events and sends them.</summary>
    public interface IPostHogClient : IAsyncDisposable
    {
        void Capture(string distinctId, string eventName, Dictionary<string, object?>? properties = null, GroupCollection? groups = null);

        /// <summary>Sends what is queued.</summary>
        Task FlushAsync();
    }

    /// <summary>Configures the client: its options and the HTTP client it sends with.</summary>
    public sealed class PostHogConfigurationBuilder(IServiceCollection services)
    {
        public PostHogConfigurationBuilder PostConfigure(Action<PostHogOptions> configure)
        {
            services.PostConfigure(configure);
            return this;
        }

        public PostHogConfigurationBuilder ConfigureHttpClient(Action<IHttpClientBuilder> configure)
        {
            configure(services.AddHttpClient(nameof(PostHogClient)));
            return this;
        }
    }

    public static class PostHogServiceCollectionExtensions
    {
        public static IServiceCollection AddPostHog(this IServiceCollection services, Action<PostHogConfigurationBuilder>? configure = null)
        {
            services.AddOptions<PostHogOptions>();
            services.AddHttpClient(nameof(PostHogClient));
            configure?.Invoke(new PostHogConfigurationBuilder(services));
            services.AddSingleton<IPostHogClient>(sp => new PostHogClient(
                sp.GetRequiredService<IOptions<PostHogOptions>>().Value,
                sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(PostHogClient))));
            return services;
        }
    }

    /// <summary>The client: a bounded queue, sent in batches when it fills, on flush and on dispose.</summary>
    public sealed class PostHogClient(PostHogOptions options, HttpClient http) : IPostHogClient
    {
        private readonly object _gate = new();
        private readonly List<CapturedEvent> _queue = [];
        private readonly SemaphoreSlim _sending = new(1, 1);

        public void Capture(string distinctId, string eventName, Dictionary<string, object?>? properties = null, GroupCollection? groups = null)
        {
            var all = new Dictionary<string, object?>(properties ?? [], StringComparer.Ordinal);
            if (groups is { Count: > 0 })
            {
                all["$groups"] = new Dictionary<string, string>(groups);
            }

            bool full;
            lock (_gate)
            {
                if (_queue.Count >= options.MaxQueueSize)
                {
                    return;
                }

                _queue.Add(new CapturedEvent(eventName, distinctId, all, DateTimeOffset.UtcNow));
                full = _queue.Count >= options.FlushAt;
            }

            if (full)
            {
                _ = FlushAsync();
            }
        }

        public async Task FlushAsync()
        {
            await _sending.WaitAsync().ConfigureAwait(false);
            try
            {
                List<CapturedEvent> batch;
                lock (_gate)
                {
                    batch = [.. _queue];
                    _queue.Clear();
                }

                var sent = batch.Select(e => options.BeforeSend is null ? e : options.BeforeSend(e)).OfType<CapturedEvent>().ToList();
                if (sent.Count == 0 || string.IsNullOrEmpty(options.ProjectToken))
                {
                    return;
                }

                for (var attempt = 0; attempt <= options.MaxRetries; attempt++)
                {
                    try
                    {
                        using var response = await http.PostAsJsonAsync(new Uri(options.HostUrl, "/batch/"),
                            new { api_key = options.ProjectToken, batch = sent }).ConfigureAwait(false);
                        if (response.IsSuccessStatusCode || (int)response.StatusCode is >= 400 and < 500)
                        {
                            return;
                        }
                    }
                    catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
                    {
                    }

                    await Task.Delay(TimeSpan.FromMilliseconds(200 * (attempt + 1))).ConfigureAwait(false);
                }
            }
            finally
            {
                _sending.Release();
            }
        }

        public async ValueTask DisposeAsync() => await FlushAsync().ConfigureAwait(false);
    }
}

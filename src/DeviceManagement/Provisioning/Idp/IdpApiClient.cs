using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

// A thin client over an BridaVan-IDP-spec-shaped HTTP API. Kept deliberately transport-only: no
// provider logic — the IDP connect provider owns phase wording and the
// provision-first teardown order.

using BridaVan.Devices.Materialization.Idp;

namespace BridaVan.DeviceManagement.Provisioning.Idp;

/// <summary>Thrown for an IDP non-success response, carrying status and body.</summary>
public sealed class IdpApiException : Exception
{
    public IdpApiException(string message) : base(message) { }

    public IdpApiException(string message, Exception? innerException) : base(message, innerException) { }
}

/// <summary>
/// Transport client over the IDP API. The handler chain supplies auth (see
/// <see cref="IdpAuthHandler"/>); this class only composes paths and (de)serializes.
/// </summary>
public sealed partial class IdpApiClient
{
    /// <summary>
    /// Case-insensitive reading lets PascalCase response bodies bind as well as camelCase ones.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient http;

    public IdpApiClient(HttpClient http)
    {
        this.http = http;
    }

    public Task<string> CreateVmAsync(CreateVmRequest request, CancellationToken ct = default)
        => PostForJobAsync("Vms", request, ct);

    public Task<string> StartVmAsync(string vmId, CancellationToken ct = default)
        => PostForJobAsync($"Vms/{vmId}/start", null, ct);

    public Task<string> StopVmAsync(string vmId, CancellationToken ct = default)
        => PostForJobAsync($"Vms/{vmId}/stop", null, ct);

    public async Task<string> DeleteVmAsync(string vmId, CancellationToken ct = default)
    {
        // DELETE answers with a job id like the POST endpoints, so callers poll it the same way.
        using var resp = await http.DeleteAsync($"Vms/{vmId}", ct);
        return await ReadJobIdAsync(resp, ct);
    }

    public Task<JobResponse?> GetJobAsync(string jobId, CancellationToken ct = default)
        => GetAsync<JobResponse>($"Jobs/{jobId}", ct);

    /// <summary>
    /// The full VM record, including the last known release channel/version. Null when the VM does
    /// not exist (e.g. gone after a provision-first delete).
    /// </summary>
    public async Task<VmResponse?> GetVmAsync(string vmId, CancellationToken ct = default)
    {
        using var resp = await http.GetAsync($"Vms/{vmId}", ct);
        // 404 is turned into null before EnsureOkAsync, so a missing VM is not an exception.
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        await EnsureOkAsync(resp, ct);
        return await resp.Content.ReadFromJsonAsync<VmResponse>(Json, ct);
    }

    /// <summary>Every VM this identity may act on (admins see all). Empty on a fresh IDP.</summary>
    public async Task<IReadOnlyList<VmResponse>> ListVmsAsync(CancellationToken ct = default)
        => await GetAsync<List<VmResponse>>("Vms", ct) ?? [];

    /// <summary>
    /// Cloud options for a provider (0 = GCP, 1 = OCI), built server-side from the Cloud flavor
    /// catalog's compute rows. Omit <paramref name="provider"/> for every.
    /// </summary>
    public Task<CloudOptionsResponse?> GetCloudOptionsAsync(int? provider = null, CancellationToken ct = default)
        => GetAsync<CloudOptionsResponse>(provider is int p ? $"CloudOptions?provider={p}" : "CloudOptions", ct);

    /// <summary>
    /// Server presets (cost tiers). Empty when the server returns none, so the caller can use its
    /// fallback.
    /// </summary>
    public async Task<IReadOnlyList<VmPresetResponse>> GetPresetsAsync(CancellationToken ct = default)
        => await GetAsync<List<VmPresetResponse>>("VmPresets", ct) ?? [];

    /// <summary>Polls a job until it completes (resolves) or times out. Polling lives here, not in the caller.</summary>
    public async Task<JobResponse> WaitForJobAsync(
        string jobId,
        TimeSpan timeout,
        IProgress<string>? phase = null,
        CancellationToken ct = default)
    {
        // The deadline also covers request time: a 10-minute timeout allows at most about 200
        // polls at 3 s apart.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var job = await GetJobAsync(jobId, ct)
                ?? throw new IdpApiException($"IDP job '{jobId}' was not found.");
            // The error is checked before completion, so a completed job carrying an error message
            // still throws.
            if (!string.IsNullOrWhiteSpace(job.ErrorMessage))
            {
                throw new IdpApiException($"IDP job failed: {job.ErrorMessage}");
            }
            if (job.CompletedAt is not null)
            {
                return job;
            }
            phase?.Report("Waiting for IDP…");
            // Cancellation during the wait surfaces as an exception from Task.Delay, not as a
            // timeout.
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
        // Minutes are rounded for the message: a 20-second timeout reads "0 min".
        throw new TimeoutException($"IDP job '{jobId}' did not complete within {timeout.TotalMinutes:0} min.");
    }

    // ---------------------------------------------------------------

    private async Task<string> PostForJobAsync(string path, object? content, CancellationToken ct)
    {
        // Start and stop send no body; other payloads go as JSON with the shared options.
        using var resp = content is null
            ? await http.PostAsync(path, null, ct)
            : await http.PostAsJsonAsync(path, content, Json, ct);
        return await ReadJobIdAsync(resp, ct);
    }

    private async Task<string> ReadJobIdAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        await EnsureOkAsync(resp, ct);
        var created = await resp.Content.ReadFromJsonAsync<JobCreatedResponse>(Json, ct);
        // A success status without a usable job id is still a failure for callers that poll.
        if (created is null || string.IsNullOrWhiteSpace(created.JobId))
        {
            throw new IdpApiException("IDP did not return a job id.");
        }
        return created.JobId;
    }

    private async Task<T?> GetAsync<T>(string path, CancellationToken ct)
    {
        using var resp = await http.GetAsync(path, ct);
        await EnsureOkAsync(resp, ct);
        return await resp.Content.ReadFromJsonAsync<T>(Json, ct);
    }

    private static async Task EnsureOkAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode)
        {
            return;
        }
        var body = await resp.Content.ReadAsStringAsync(ct);
        // Trim drops the trailing space when the body is empty.
        throw new IdpApiException($"IDP API {(int)resp.StatusCode} {resp.ReasonPhrase} for {resp.RequestMessage?.RequestUri}. {body}".Trim());
    }
}

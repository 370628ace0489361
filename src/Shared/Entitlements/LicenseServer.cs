using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace BridaVan.Shared.Entitlements;

/// <summary>
/// The licence server: verifies a key and takes this computer's seat for it, and frees the seat again. Its address is
/// the app setting <c>BridaVan:LicenseEndpoint</c>. Anything but an acceptance (a refusal, an error, no answer) is a refusal.
/// </summary>
public sealed class LicenseServer(HttpClient http, IConfiguration? configuration = null)
{
    /// <summary>The app setting naming the server.</summary>
    public const string EndpointSetting = "BridaVan:LicenseEndpoint";

    /// <summary>The server when no setting names one.</summary>
    public const string DefaultEndpoint = "https://licenses.example/";

    private Uri Endpoint => new(configuration?[EndpointSetting] is { Length: > 0 } set ? set : DefaultEndpoint);

    /// <summary>Whether the server accepts <paramref name="key"/> and holds a seat of it for this computer.</summary>
    public async Task<bool> VerifyAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(
                new Uri(Endpoint, "api/v1/licenses/activate"), new { key, machine = Machine() }, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            return false;
        }
    }

    /// <summary>Frees this computer's seat of <paramref name="key"/>; a server that cannot be reached keeps it until it expires there.</summary>
    public async Task ReleaseAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(
                new Uri(Endpoint, "api/v1/licenses/deactivate"), new { key, machine = Machine() }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException)
        {
        }
    }

    /// <summary>This computer's seat, named without giving its name away.</summary>
    private static string Machine() =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName)));
}

using System.Text.RegularExpressions;
using BridaVan.Models.OpenAI;

namespace BridaVan.Models.Google;

/// <summary>
/// Vertex AI bindings for Google's Gemini family.
/// <para>
/// <b>Project and location are mandatory endpoint parameters</b>: every Vertex AI route
/// carries a project and a location
/// (<c>.../v1/projects/{project}/locations/{location}/endpoints/...</c>), and there are
/// no defaults here; only the host depends on the location value.
/// </para>
/// </summary>
public static partial class VertexAI
{
    /// <summary>
    /// Settings for Vertex AI's OpenAI-compatible endpoint. The endpoint URL is resolved
    /// lazily through <see cref="OpenAICompatibleVlmProviderOptions.EndpointUrlResolver"/>,
    /// so missing values only fail with a clear error when the endpoint is actually used.
    /// <para>No model listing is offered for this endpoint.</para>
    /// </summary>
    /// <param name="projectId">The Google Cloud project; <c>null</c> fails when the
    /// endpoint is resolved.</param>
    /// <param name="location">The location; <c>null</c> fails when the endpoint is
    /// resolved.</param>
    public static OpenAICompatibleVlmProviderOptions OpenAICompatibleOptions(
        string? projectId = null,
        string? location = null
    ) =>
        new()
        {
            EndpointUrl = "",
            EndpointUrlResolver = () =>
                OpenAICompatibleEndpointUrl(
                    ResolveProjectId(
                        projectId,
                        nameof(VertexAI) + "." + nameof(OpenAICompatibleOptions) + "(projectId)"
                    ),
                    ResolveLocation(
                        location,
                        nameof(VertexAI) + "." + nameof(OpenAICompatibleOptions) + "(location)"
                    )
                ),
            HasModelList = false,
        };

    /// <summary>
    /// The Vertex AI host for <paramref name="location"/> — <c>global</c> endpoints live
    /// on <c>aiplatform.googleapis.com</c>, multi-region locations <c>us</c> and
    /// <c>eu</c> on <c>aiplatform.{location}.rep.googleapis.com</c>, specific regions on
    /// <c>{location}-aiplatform.googleapis.com</c>.
    /// </summary>
    public static string Host(string location) =>
        Location(location, nameof(location)) switch
        {
            "global" => "aiplatform.googleapis.com",
            var multiRegion and ("us" or "eu") => $"aiplatform.{multiRegion}.rep.googleapis.com",
            var region => $"{region}-aiplatform.googleapis.com",
        };

    /// <summary>
    /// The project and location prefix shared by every Vertex AI path.
    /// </summary>
    /// <exception cref="ConfigurationException"><paramref name="projectId"/> is missing or
    /// <paramref name="location"/> is malformed.</exception>
    internal static string ProjectBase(string projectId, string location) =>
        string.IsNullOrWhiteSpace(projectId)
            ? throw new ConfigurationException(
                "The Google Cloud project for Vertex AI is missing (projectId)."
            )
            : $"https://{Host(Location(location, nameof(location)))}/v1/projects/{Uri.EscapeDataString(projectId.Trim())}/locations/{Location(location, nameof(location))}";

    /// <summary>
    /// The Vertex AI OpenAI-compatible chat-completions endpoint URL.
    /// </summary>
    public static string OpenAICompatibleEndpointUrl(string projectId, string location) =>
        ProjectBase(projectId, location) + "/endpoints/openapi/chat/completions";

    /// <summary>
    /// Blank input counts as missing, and surrounding whitespace is trimmed from a supplied id.
    /// </summary>
    internal static string ResolveProjectId(string? projectId, string source) =>
        NullIfBlank(projectId)
        ?? throw new ConfigurationException(
            $"The Google Cloud project for Vertex AI is missing. Pass it to {source}."
        );

    /// <summary>
    /// Missing and malformed locations fail with different messages, both naming the caller through
    /// source.
    /// </summary>
    internal static string ResolveLocation(string? location, string source) =>
        Location(
            NullIfBlank(location)
                ?? throw new ConfigurationException(
                    $"The Vertex AI location is missing. Pass it to {source} — for example \"us\", \"eu\" or \"global\"."
                ),
            source
        );

    private static string Location(string location, string source)
    {
        // Example: " US-Central1 " normalizes to "us-central1". The regex allows lowercase
        // letters, digits and single hyphens between segments, with a one-second match timeout.
        var normalized = (location ?? "").Trim().ToLowerInvariant();
        if (!LocationPattern().IsMatch(normalized))
        {
            throw new ConfigurationException(
                $"'{normalized}' is not a Vertex AI location ({source}). Expected an id such as \"us\", \"eu\", \"global\" or \"us-central1\"."
            );
        }

        return normalized;
    }

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex LocationPattern();
}

using System.Text.RegularExpressions;
using BridaVan.Internal;
using BridaVan.Models.OpenAI;

namespace BridaVan.Models.Google;

/// <summary>
/// Resolution toolbox for Gemini on Vertex AI. Gemini on Vertex runs on
/// <see cref="OpenAICompatibleVlmProvider"/> through Vertex's OpenAI-compatible chat-completions
/// endpoint.
/// </summary>
public static partial class VertexAI
{
    public const string ProjectIdEnvVar = "ANTHROPIC_VERTEX_PROJECT_ID";

    public const string LocationEnvVar = "CLOUD_ML_REGION";

    /// <summary>
    /// Options for running Gemini on Vertex AI through the OpenAI-compatible endpoint.
    ///
    /// <para>The endpoint is derived from the project and location once options resolution
    /// runs.</para>
    /// </summary>
    public static OpenAICompatibleVlmProviderOptions OpenAICompatibleOptions(
        string? projectId = null,
        string? location = null) =>
        new()
        {
            // Placeholder satisfying OpenAICompatibleVlmProvider's non-empty requirement; the
            // resolver computes the endpoint once options resolution runs.
            EndpointUrl = "",
            EndpointUrlResolver = () => OpenAICompatibleEndpointUrl(
                ResolveProjectId(projectId, $"{nameof(VertexAI)}.{nameof(OpenAICompatibleOptions)}({nameof(projectId)})"),
                ResolveLocation(location, $"{nameof(VertexAI)}.{nameof(OpenAICompatibleOptions)}({nameof(location)})")),
            HasModelList = false,
        };

    /// <summary>
    /// Resolves the Vertex host serving the given location:
    /// `aiplatform.googleapis.com` (global endpoint),
    /// `aiplatform.us.rep.googleapis.com` / `aiplatform.eu.rep.googleapis.com` (multi-region),
    /// or `{region}-aiplatform.googleapis.com` otherwise.
    /// </summary>
    public static string Host(string location)
    {
        // Host validates its own argument, so it can also be called directly with untrusted input.
        // ProjectBase passes an already-normalised id, which passes the check again.
        var id = Location(location, nameof(location));

        return id switch
        {
            "global" => "aiplatform.googleapis.com",
            "us" or "eu" => $"aiplatform.{id}.rep.googleapis.com",
            _ => $"{id}-aiplatform.googleapis.com",
        };
    }

    public static string OpenAICompatibleEndpointUrl(string projectId, string location) =>
        $"{ProjectBase(projectId, location)}/endpoints/openapi/chat/completions";

    internal static string ProjectBase(string projectId, string location)
    {
        if (string.IsNullOrWhiteSpace(projectId))
        {
            throw new ConfigurationException(
                $"The Google Cloud project for Vertex AI is missing " +
                $"(projectId, or the {ProjectIdEnvVar} environment variable).");
        }

        var resolvedLocation = Location(location, nameof(location));

        // The project id is trimmed and escaped, so characters such as '/' cannot change the URL
        // path. The location needs no escaping because LocationPattern allows only a-z, 0-9 and
        // '-'.
        return $"https://{Host(resolvedLocation)}/v1/projects/{Uri.EscapeDataString(projectId.Trim())}" +
               $"/locations/{resolvedLocation}";
    }

    internal static string ResolveProjectId(string? projectId, string source) =>
        NullIfBlank(EnvReader.ResolveOptional(NullIfBlank(projectId), ProjectIdEnvVar))
        ?? throw new ConfigurationException(
            $"The Google Cloud project for Vertex AI is missing. Pass it to {source} or " +
            $"set the {ProjectIdEnvVar} environment variable.");

    internal static string ResolveLocation(string? location, string source) =>
        Location(
            NullIfBlank(EnvReader.ResolveOptional(NullIfBlank(location), LocationEnvVar))
            ?? throw new ConfigurationException(
                $"The Vertex AI location is missing. Pass it to {source} or set the {LocationEnvVar} " +
                $"environment variable — for example \"us\", \"eu\" or \"global\"."),
            $"{source} / {LocationEnvVar}");

    private static string Location(string location, string source)
    {
        // The id is lowercased before matching, so "US-Central1" is accepted as "us-central1".
        var id = (location ?? "").Trim().ToLowerInvariant();

        if (!LocationPattern().IsMatch(id))
        {
            throw new ConfigurationException(
                $"'{id}' is not a Vertex AI location ({source}). Expected an id such as \"us\", \"eu\", " +
                $"\"global\" or \"us-central1\".");
        }

        return id;
    }

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Example: "us-central1" and "global" match, while "us_central1", "-us" and "us--east" do not.
    /// The timeout bounds the time spent on each match.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex LocationPattern();
}

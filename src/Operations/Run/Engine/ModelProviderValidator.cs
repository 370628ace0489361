using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using BridaVan.Messages;
using BridaVan.Models;

using Message = BridaVan.Messages.Message;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Checks, without running any agent, that a model chosen for a provider can be used with BridaVan —
/// its API key is accepted, the endpoint answers, the model offers the id and takes screenshots.
/// BridaVan drives the UI by looking at screenshots, so a model without vision cannot do the job.
/// </summary>
public sealed partial class ModelProviderValidator
{
    /// <summary>The API host a key that belongs to Anthropic answers for.</summary>
    private const string AnthropicApiHost = "api.anthropic.com";

    /// <summary>The output cap of the probe request, kept small so the check stays cheap.</summary>
    private const int ProbeMaxTokens = 16;

    /// <summary>A small valid PNG sent along with the probe request.</summary>
    private const string TestImagePng =
        "iVBORw0KGgoAAAANSUhEUgAAAIAAAACACAIAAABMXPacAAAAwklEQVR42u3RMQEAAAzCMKQjHRnbkUpoUp0WCwAAEAAAAgBAAAAIAAABACAAAAQAgAAAEAAAAgBAAAAIAAABACAAAAQAgAAAEAAAAgBAAAAIAAABACAAAAQAgAAAEAAAAgBAAAAIAAABACAAAAQAAAABACAAAAQAgAAAEAAAAgBAAAAIAAABACAAAAQAgAAAEAAAAgBAAAAIAAABACAAAAQAgAAAEAAAAgBAAAAIAAABACAAAAQAgAAAEAAAAgBAAD40SEIFoTqNnOcAAAAASUVORK5CYII=";

    private const string AnthropicKeyRejected =
        "The API key was rejected by the provider.";

    private const string EndpointKeyRejected = "The endpoint rejected the API key.";

    private readonly ValidationProviderFactory _createProvider;
    private readonly VertexValidationProviderFactory _createVertexProvider;

    /// <summary>
    /// Both factories are optional; without them the providers are built by
    /// <see cref="VlmProviderFactory"/>.
    /// </summary>
    public ModelProviderValidator(
        ValidationProviderFactory? createProvider = null,
        VertexValidationProviderFactory? createVertexProvider = null)
    {
        // Without an injected factory, each call goes straight to VlmProviderFactory, so callers
        // can swap in fakes for both paths without touching the validation logic.
        _createProvider = createProvider ?? ((provider, modelId, apiKey, endpointUrl) =>
            VlmProviderFactory.Create(provider, modelId, apiKey, endpointUrl));
        _createVertexProvider = createVertexProvider
            ?? ((modelId, projectId, location, credentialsJson) =>
                VlmProviderFactory.CreateVertex(modelId, projectId, location, credentialsJson));
    }

    /// <summary>
    /// Validates an Anthropic connection. <paramref name="endpointUrl"/> is blank for the official
    /// API, or points at an Anthropic-compatible gateway.
    /// </summary>
    public async Task<ModelProviderValidation> ValidateAnthropicAsync(
        string? endpointUrl,
        string? apiKey,
        string? modelId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            // Input checks report CredentialsAccepted as true because nothing reached the
            // provider, so no key was rejected yet.
            return new ModelProviderValidation(false, "An API key is required.", CredentialsAccepted: true);
        }

        if (string.IsNullOrWhiteSpace(modelId))
        {
            return new ModelProviderValidation(false, "A model is required.", CredentialsAccepted: true);
        }

        var model = modelId.Trim();
        // A blank endpoint counts as official, as does any absolute URL whose host is
        // api.anthropic.com in any case; a gateway on another host is not official.
        var official = IsOfficialAnthropicEndpoint(endpointUrl);

        // A null provider means the endpoint failed the http/https check or the factory threw
        // ArgumentException or UriFormatException; both surface as the same invalid-endpoint
        // message.
        var provider = Build("anthropic", model, apiKey, endpointUrl);
        if (provider is null)
        {
            return new ModelProviderValidation(
                false, InvalidEndpoint(endpointUrl), CredentialsAccepted: true);
        }

        // A non-null verdict from the listing check ends validation early; null means the listing
        // raised no objection and the image probe still has to run.
        var listingVerdict = await CheckAnthropicListAsync(provider, model, official, cancellationToken);
        if (listingVerdict is not null)
        {
            return listingVerdict;
        }

        return await ProbeImageSupportAsync(
            provider, model, AnthropicKeyRejected, "provider", cancellationToken);
    }

    /// <summary>
    /// Validates an OpenAI-compatible connection. The endpoint is mandatory.
    /// </summary>
    public async Task<ModelProviderValidation> ValidateOpenAiCompatibleAsync(
        string? endpointUrl,
        string? apiKey,
        string? modelId,
        CancellationToken cancellationToken = default)
    {
        // Unlike the Anthropic path, the API key may be blank here, since Build passes it on as
        // null rather than refusing.
        if (string.IsNullOrWhiteSpace(endpointUrl))
        {
            return new ModelProviderValidation(false, "An endpoint URL is required.", CredentialsAccepted: true);
        }

        if (string.IsNullOrWhiteSpace(modelId))
        {
            return new ModelProviderValidation(false, "A model is required.", CredentialsAccepted: true);
        }

        var model = modelId.Trim();

        var provider = Build("openai-compatible", model, apiKey, endpointUrl);
        if (provider is null)
        {
            return new ModelProviderValidation(
                false, InvalidEndpoint(endpointUrl), CredentialsAccepted: true);
        }

        var listingVerdict = await CheckOpenAiListAsync(provider, model, cancellationToken);
        if (listingVerdict is not null)
        {
            return listingVerdict;
        }

        return await ProbeImageSupportAsync(
            provider, model, EndpointKeyRejected, "endpoint", cancellationToken);
    }

    /// <summary>
    /// Validates a Vertex AI connection: checks the input, builds the provider and sends the probe
    /// request, which answers for the credentials as well as for the image.
    /// </summary>
    public async Task<ModelProviderValidation> ValidateVertexAsync(
        string? projectId,
        string? location,
        string? credentialsJson,
        string? modelId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(projectId))
        {
            return new ModelProviderValidation(
                false, "A Google Cloud project ID is required.", CredentialsAccepted: true);
        }

        if (string.IsNullOrWhiteSpace(location))
        {
            return new ModelProviderValidation(false, "A location is required.", CredentialsAccepted: true);
        }

        if (string.IsNullOrWhiteSpace(modelId))
        {
            return new ModelProviderValidation(false, "A model is required.", CredentialsAccepted: true);
        }

        var model = modelId.Trim();
        var project = projectId.Trim();

        // A Claude id written in another form is turned away before any provider is built, naming
        // the spelling Vertex AI expects.
        var spelling = VlmProviderFactory.VertexClaudeSpelling(model);
        if (spelling is not null)
        {
            return new ModelProviderValidation(
                false,
                $"On Vertex AI this model is spelled '{spelling}' — no publisher prefix, dashes instead of dots.",
                CredentialsAccepted: true);
        }

        IVlmProvider provider;
        try
        {
            // Location is trimmed here and again for the probe, so both see the same value; blank
            // credentials become null, which the probe reads as no key file chosen.
            provider = _createVertexProvider(
                model, project, location.Trim(), NullIfBlank(credentialsJson));
        }
        catch (ConfigurationException configurationException)
        {
            return new ModelProviderValidation(
                false, configurationException.Message, CredentialsAccepted: true);
        }

        // The untrimmed credentialsJson is passed on only so the probe can tell whether a key file
        // was chosen; a blank string is not null, so it skips the no-login message.
        return await ProbeVertexAsync(
            provider, model, project, location.Trim(), credentialsJson, cancellationToken);
    }

    private static async Task<ModelProviderValidation> ProbeVertexAsync(
        IVlmProvider provider,
        string model,
        string project,
        string location,
        string? credentialsJson,
        CancellationToken cancellationToken)
    {
        try
        {
            // The probe is the only network call on the Vertex path, so it answers for
            // credentials, quota, model availability and image support at once.
            await provider.CreateMessageAsync(ProbeRequest(), cancellationToken);
            return new ModelProviderValidation(true, null, CredentialsAccepted: true);
        }
        catch (ConfigurationException configurationException)
        {
            return new ModelProviderValidation(
                false, configurationException.Message, CredentialsAccepted: true);
        }
        catch (AuthenticationException authentication) when (
            authentication.Provider == "google-cloud" && credentialsJson is null)
        {
            // No key file was given and no Google login was found on this machine.
            return new ModelProviderValidation(
                false,
                "No key file is chosen and this computer has no Google login. Choose a service "
                + "account key file, or run `gcloud auth application-default login` on this computer.",
                CredentialsAccepted: true);
        }
        catch (AuthenticationException authentication) when (
            authentication.Provider == "google-cloud")
        {
            // Any other google-cloud authentication failure shows the provider's own message,
            // which is taken to explain itself.
            return new ModelProviderValidation(
                false, authentication.Message, CredentialsAccepted: true);
        }
        catch (RateLimitException)
        {
            // Google's 429 for a model the project has no quota for sounds like a rate limit but
            // means the same as the model not being there: nothing here can serve it.
            return new ModelProviderValidation(
                false,
                $"Vertex AI has no quota for '{model}' in project '{project}' at location '{location}'"
                + " (429). Request quota in the Google Cloud console (IAM & Admin → Quotas), or pick a"
                + " location where the project has some.",
                CredentialsAccepted: true);
        }
        catch (AuthenticationException authentication)
        {
            // Authentication failures from any provider other than google-cloud are treated as
            // missing permission, not a bad key.
            return new ModelProviderValidation(
                false,
                $"Vertex AI refused access ({Reported(authentication)}). The service account or login needs the"
                + $" Vertex AI User role (roles/aiplatform.user) in project '{project}'.",
                CredentialsAccepted: true);
        }
        catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
        {
            // Catch clauses are tried in order, so this one sees only exceptions the earlier ones
            // passed over; CredentialsAccepted is false because the key was never tested.
            return new ModelProviderValidation(
                false, $"Couldn't reach Vertex AI: {ex.Message}", CredentialsAccepted: false);
        }
        catch (ProviderRequestException gone) when (gone.StatusCode == HttpStatusCode.NotFound)
        {
            // For Claude the provider's own detail explains the 404; other models get the advice.
            var claude = VlmProviderFactory.IsClaude(model);
            // A Claude 404 prefers the provider's detail and falls back to the status line; other
            // models get the advice with any detail appended.
            var message = claude
                ? gone.Detail ?? Reported(gone)
                : VertexModelNotServed(model, project, location, gone.Detail);
            return new ModelProviderValidation(false, message, CredentialsAccepted: true);
        }
        catch (ApiException ex)
        {
            // Every other API error is reported as the model refusing the image, the reason a
            // screenshot-driven tool cares about.
            return new ModelProviderValidation(
                false, ImageRejected(model, ex), CredentialsAccepted: true);
        }
    }

    /// <summary>
    /// The advice for a model Vertex AI does not serve, with Vertex AI's own words appended when
    /// there are any.
    /// </summary>
    private static string VertexModelNotServed(
        string model, string project, string location, string? vertexSaid)
    {
        var advice = $"The model '{model}' is not available to project '{project}' in location '{location}'."
            + " Check the id (it carries its publisher, e.g. google/gemini-2.5-flash), enable the model in"
            + " the Vertex AI Model Garden, or pick a location that serves it — Gemini runs on global and"
            + " in single regions, not on the us/eu multi-regions.";

        return vertexSaid is null ? advice : advice + " Vertex AI said: " + vertexSaid;
    }

    private IVlmProvider? Build(string provider, string modelId, string? apiKey, string? endpointUrl)
    {
        // Null here and a null from a throwing factory give the same invalid-endpoint result
        // upstream.
        if (!IsBlankOrHttpUrl(endpointUrl))
        {
            return null;
        }

        try
        {
            // Blank values go to the factory as null and the rest are trimmed, so surrounding
            // whitespace never reaches a URL or header.
            return _createProvider(provider, modelId, NullIfBlank(apiKey), NullIfBlank(endpointUrl));
        }
        catch (Exception ex) when (ex is ArgumentException or UriFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the listed ids hold the model. An empty list counts as a match, since it says
    /// nothing about the id.
    /// </summary>
    private static bool Lists(IReadOnlyList<string> ids, string modelId) =>
        ids.Count == 0 || ids.Contains(modelId, StringComparer.Ordinal);

    /// <summary>
    /// Sends a small request with an image and turns the outcome into a verdict.
    /// </summary>
    private static async Task<ModelProviderValidation> ProbeImageSupportAsync(
        IVlmProvider provider,
        string modelId,
        string keyRejected,
        string reachNoun,
        CancellationToken cancellationToken)
    {
        try
        {
            await provider.CreateMessageAsync(ProbeRequest(), cancellationToken);
            return new ModelProviderValidation(true, null, CredentialsAccepted: true);
        }
        catch (AuthenticationException)
        {
            // An authentication failure during the probe means the key was refused;
            // CredentialsAccepted stays true because it means no network failure hid the check.
            return new ModelProviderValidation(false, keyRejected, CredentialsAccepted: true);
        }
        catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
        {
            // Transport failures are caught before ApiException, so they never appear as an image
            // rejection.
            return new ModelProviderValidation(
                false, $"Couldn't reach the {reachNoun}: {ex.Message}", CredentialsAccepted: false);
        }
        catch (ApiException ex)
        {
            return new ModelProviderValidation(
                false, ImageRejected(modelId, ex), CredentialsAccepted: true);
        }
    }

    private static CreateMessageRequest ProbeRequest() => new()
    {
        Messages = [Message.User([
            new TextBlock { Text = "Reply with ok." },
            new Messages.ImageBlock
            {
                Source = new Base64ImageSource
                {
                    Data = TestImagePng,
                    MediaType = ImageMediaType.Png,
                },
            },
        ])],
        MaxTokens = ProbeMaxTokens,
    };

    private static string ImageRejected(string modelId, ApiException ex) =>
        $"The model '{modelId}' rejected a test request containing an image: {Reported(ex)}. "
        + "BridaVan drives the UI from screenshots, so it needs a model that accepts images. "
        + "If you're unsure, use the BridaVan Hub or contact an BridaVan solution engineer at support@helpdesk.example.";

    // The HTTP status and the provider's own words, whichever of them are present.
    private static string Reported(ApiException ex)
    {
        // With status 404 and detail "no such model" the result is "404 NotFound — no such model";
        // with neither, it falls back to the exception message.
        var status = ex.StatusCode is { } code ? StatusLine(code) : null;
        var detail = string.IsNullOrWhiteSpace(ex.Detail) ? null : ex.Detail;

        return status is not null && detail is not null
            ? $"{status} — {detail}"
            : status ?? detail ?? ex.Message;
    }

    private static string StatusLine(HttpStatusCode status) => $"{(int)status} {status}";

    private static bool IsOfficialAnthropicEndpoint(string? endpointUrl)
    {
        if (string.IsNullOrWhiteSpace(endpointUrl))
        {
            return true;
        }

        return Uri.TryCreate(endpointUrl.Trim(), UriKind.Absolute, out var uri)
            && uri.Host.Equals(AnthropicApiHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// While the caller's token is cancelled, no exception counts as transport, so a
    /// TaskCanceledException from cancellation goes on past these handlers, while one from a
    /// timeout is reported as unreachable.
    /// </summary>
    private static bool IsTransportFailure(Exception ex, CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested
        && ex is HttpRequestException or SocketException or IOException or TaskCanceledException;

    private static bool IsBlankOrHttpUrl(string? endpointUrl)
    {
        if (string.IsNullOrWhiteSpace(endpointUrl))
        {
            return true;
        }

        return Uri.TryCreate(endpointUrl.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private static string InvalidEndpoint(string? endpointUrl) =>
        $"The endpoint URL '{endpointUrl}' is not valid. Enter an address that starts with http:// or https://.";

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

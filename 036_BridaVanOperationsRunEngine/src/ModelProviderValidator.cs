using System.Net;
using System.Net.Sockets;
using BridaVan.Messages;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Proves a model can serve the one thing a test needs: accepting a screenshot. A provider's
/// "list models" answer is not proof on its own, so a list only fails fast when the model is
/// certainly not there, and every check closes with one image request.
/// </summary>
public sealed class ModelProviderValidator
{
	/// <summary>
	/// Compared case-insensitively against the endpoint's host only, so any path or port on
	/// Anthropic's own host still counts as official.
	/// </summary>
	private const string AnthropicApiHost = "api.anthropic.com";

	// The smallest request that still exercises the whole image path.
	private const int ProbeMaxTokens = 16;

	// A small opaque PNG sent with every probe.
	private const string TestImagePng =
		"iVBORw0KGgoAAAANSUhEUgAAAIAAAACACAIAAABMXPacAAAAwklEQVR42u3RMQEAAAzCMKQjHRnbkUpoUp0WCwAAEAAAAgBAAAAIAAABACAAAAQAgAAAEAAAAgBAAAAIAAABACAAAAQAgAAAEAAAAgBAAAAIAAABACAAAAQAgAAAEAAAAgBAAAAIAAABACAAAAQAAAABACAAAAQAgAAAEAAAAgBAAAAIAAABACAAAAQAgAAAEAAAAgBAAAAIAAABACAAAAQAgAAAEAAAAgBAAAAIAAABACAAAAQAgAAAEAAAAgBAAD40SEIFoTqNnOcAAAAASUVORK5CYII=";

	private const string AnthropicKeyRejected = "The API key was rejected by the provider.";

	private const string EndpointKeyRejected = "The endpoint rejected the API key.";

	public ModelProviderValidator(
		ValidationProviderFactory? createProvider = null,
		VertexValidationProviderFactory? createVertexProvider = null)
	{
		// Tests pass their own factories; production falls back to the shared provider factory.
		_createProvider = createProvider ?? ((provider, modelId, apiKey, endpointUrl) =>
			VlmProviderFactory.Create(provider, modelId, apiKey, endpointUrl));
		_createVertexProvider = createVertexProvider ?? ((modelId, projectId, location, credentialsJson) =>
			VlmProviderFactory.CreateVertex(modelId, projectId, location, credentialsJson));
	}

	private readonly ValidationProviderFactory _createProvider;
	private readonly VertexValidationProviderFactory _createVertexProvider;

	/// <summary>
	/// Lists Anthropic's models to fail fast on a model that is not there, then sends one
	/// inference request with an image to prove the model analyzes screenshots.
	///
	/// <paramref name="endpointUrl"/> blank or <c>api.anthropic.com</c> is Anthropic's own
	/// endpoint; anything else is an Anthropic-compatible third-party endpoint, whose list is
	/// not taken as complete.
	/// </summary>
	public async Task<ModelProviderValidation> ValidateAnthropicAsync(
		string endpointUrl,
		string apiKey,
		string modelId,
		CancellationToken cancellationToken = default)
	{
		// Anthropic needs a key, but a blank endpoint is allowed and means Anthropic's own API.
		if (string.IsNullOrWhiteSpace(apiKey))
		{
			return new(false, "An API key is required.");
		}

		if (string.IsNullOrWhiteSpace(modelId))
		{
			return new(false, "A model is required.");
		}

		// The trimmed id is what gets listed, probed and quoted in every message.
		string model = modelId.Trim();
		// Only the official catalogue is trusted to be complete, so only it can fail a model for
		// being absent.
		bool official = IsOfficialAnthropicEndpoint(endpointUrl);

		// Null here means the endpoint is neither blank nor an http(s) URL, or the factory
		// rejected the arguments.
		IVlmProvider? provider = Build("anthropic", model, apiKey, endpointUrl);
		if (provider is null)
		{
			return new(false, InvalidEndpoint(endpointUrl));
		}

		// The one failure a list can prove: the model really is not in Anthropic's catalogue.
		// Everything else is left to the inference probe, the only proof BridaVan runs on.
		ModelProviderValidation? listResult = await CheckAnthropicListAsync(provider, model, official, cancellationToken);
		// A non-null result is a definite failure or an unreachable provider; null means go on to
		// the probe.
		if (listResult is not null) return listResult;

		return await ProbeImageSupportAsync(provider, model, AnthropicKeyRejected, reachNoun: "provider", cancellationToken);
	}

	/// <summary>
	/// Same fail-fast-then-probe, for an endpoint that speaks the OpenAI API.
	/// </summary>
	public async Task<ModelProviderValidation> ValidateOpenAiCompatibleAsync(
		string endpointUrl,
		string apiKey,
		string modelId,
		CancellationToken cancellationToken = default)
	{
		// Unlike Anthropic, there is no default endpoint to fall back on, while the key may be
		// blank.
		if (string.IsNullOrWhiteSpace(endpointUrl))
		{
			return new(false, "An endpoint URL is required.");
		}

		if (string.IsNullOrWhiteSpace(modelId))
		{
			return new(false, "A model is required.");
		}

		string model = modelId.Trim();

		IVlmProvider? provider = Build("openai-compatible", model, apiKey, endpointUrl);
		if (provider is null)
		{
			return new(false, InvalidEndpoint(endpointUrl));
		}

		// A non-empty list without the model fails here, because this endpoint's list is taken as
		// complete.
		ModelProviderValidation? listResult = await CheckOpenAiListAsync(provider, model, cancellationToken);
		if (listResult is not null) return listResult;

		return await ProbeImageSupportAsync(provider, model, EndpointKeyRejected, reachNoun: "endpoint", cancellationToken);
	}

	/// <summary>
	/// Checks a Vertex AI configuration by sending one real request through it; no model list
	/// is consulted first.
	/// </summary>
	public async Task<ModelProviderValidation> ValidateVertexAsync(
		string projectId,
		string location,
		string? credentialsJson,
		string modelId,
		CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(projectId))
		{
			return new(false, "A Google Cloud project ID is required.");
		}

		if (string.IsNullOrWhiteSpace(location))
		{
			return new(false, "A location is required.");
		}

		if (string.IsNullOrWhiteSpace(modelId))
		{
			return new(false, "A model is required.");
		}

		string model = modelId.Trim();
		string project = projectId.Trim();

		// A Claude id written the Anthropic way is named with its Vertex spelling up front.
		string? written = VlmProviderFactory.VertexClaudeSpelling(model);
		// Returns before any network call, since the request would fail with a less helpful 404.
		if (written is not null)
		{
			return new(false, $"On Vertex AI this model is spelled '{written}' — no publisher prefix, dashes instead of dots.");
		}

		IVlmProvider provider;
		try
		{
			// A blank credentials file becomes null, which the auth catch in ProbeVertexAsync
			// reads as "use this machine's login".
			provider = _createVertexProvider(model, project, location.Trim(), NullIfBlank(credentialsJson));
		}
		catch (ConfigurationException failure)
		{
			return new(false, failure.Message);
		}

		// Raw credentialsJson is passed so that whitespace-only counts as chosen there; only a
		// null skips the login hint.
		return await ProbeVertexAsync(provider, model, project, location.Trim(), credentialsJson, cancellationToken);
	}

	// One provider call. Authentication is reported before a 404, because a missing role is
	// actionable while a 404 from a project that lacks the model is not.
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
			await provider.CreateMessageAsync(ProbeRequest(), cancellationToken);
			return new(true);
		}
		catch (ConfigurationException failure)
		{
			return new(false, failure.Message);
		}
		// Where no key file was chosen, the refusal is about this machine's login rather than
		// about a key.
		catch (AuthenticationException ex) when (ex.Provider == "google-cloud" && credentialsJson is null)
		{
			return new(
				false,
				"No key file is chosen and this computer has no Google login. Choose a service account key file, or "
				+ "run `gcloud auth application-default login` on this computer.");
		}
		catch (AuthenticationException ex) when (ex.Provider == "google-cloud")
		{
			return new(false, ex.Message);
		}
		catch (RateLimitException)
		{
			return new(
				false,
				$"Vertex AI has no quota for '{model}' in project '{project}' at location '{location}' "
				+ "(429). Request quota in the Google Cloud console (IAM & Admin → Quotas), or pick a location where the "
				+ "project has some.");
		}
		catch (AuthenticationException ex)
		{
			return new(
				false,
				$"Vertex AI refused access ({Reported(ex)}). The service account or login needs the"
				+ $" Vertex AI User role (roles/aiplatform.user) in project '{project}'.");
		}
		catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
		{
			return new(false, "Couldn't reach Vertex AI: " + ex.Message, Reachable: false);
		}
		catch (ProviderRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
		{
			return new(
				false,
				!VlmProviderFactory.IsClaude(model)
					? VertexModelNotServed(model, project, location, ex.Detail)
					: ex.Detail ?? Reported(ex));
		}
		catch (ApiException ex)
		{
			return new(false, ImageRejected(model, ex));
		}
	}

	private static string VertexModelNotServed(string model, string project, string location, string? vertexSaid)
	{
		string advice =
			$"The model '{model}' is not available to project '{project}' in location '{location}'."
			+ " Check the id (it carries its publisher, e.g. google/gemini-2.5-flash), enable the model in the Vertex AI Model Garden,"
			+ " or pick a location that serves it — Gemini runs on global and in single regions, not on the us/eu multi-regions.";
		return vertexSaid is null
			? advice
			: advice + " Vertex AI said: " + vertexSaid;
	}

	private IVlmProvider? Build(string provider, string modelId, string apiKey, string? endpointUrl)
	{
		// Rejected before the factory runs, so a malformed URL returns null rather than throwing.
		if (!IsBlankOrHttpUrl(endpointUrl))
		{
			return null;
		}

		try
		{
			return _createProvider(provider, modelId, NullIfBlank(apiKey), NullIfBlank(endpointUrl));
		}
		catch (Exception ex) when (ex is ArgumentException or UriFormatException)
		{
			return null;
		}
	}

	// A list is read only for what it can show — the model genuinely is not there. Any other
	// answer leaves the decision to the probe.
	private static async Task<ModelProviderValidation?> CheckAnthropicListAsync(
		IVlmProvider provider,
		string modelId,
		bool official,
		CancellationToken cancellationToken)
	{
		try
		{
			IReadOnlyList<string> available = await provider.ListModelsAsync(cancellationToken);
			// An empty list proves nothing, so it never fails the model.
			return official && available.Count > 0 && !Lists(available, modelId)
				? new ModelProviderValidation(false, "Anthropic doesn't show a model with the id '" + modelId + "'.")
				: null;
		}
		catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
		{
			return new ModelProviderValidation(false, "Couldn't reach the provider: " + ex.Message, Reachable: false);
		}
		// Rejections from the list endpoint do not speak for the image-analysis path.
		catch (ApiException)
		{
			return null;
		}
	}

	private static async Task<ModelProviderValidation?> CheckOpenAiListAsync(
		IVlmProvider provider,
		string modelId,
		CancellationToken cancellationToken)
	{
		try
		{
			IReadOnlyList<string> available = await provider.ListModelsAsync(cancellationToken);
			return available.Count > 0 && !Lists(available, modelId)
				? new ModelProviderValidation(false, "The endpoint reports no model with the id '" + modelId + "'.")
				: null;
		}
		catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
		{
			return new ModelProviderValidation(false, "Couldn't reach the endpoint: " + ex.Message, Reachable: false);
		}
		catch (ApiException)
		{
			return null;
		}
	}

	private static bool Lists(IReadOnlyList<string> ids, string modelId)
	{
		// An empty id list counts as listing every model.
		return ids.Count == 0 || ids.Contains(modelId, StringComparer.Ordinal);
	}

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
			return new ModelProviderValidation(true);
		}
		catch (AuthenticationException)
		{
			return new ModelProviderValidation(false, keyRejected);
		}
		catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
		{
			return new ModelProviderValidation(false, "Couldn't reach the " + reachNoun + ": " + ex.Message, Reachable: false);
		}
		catch (ApiException ex)
		{
			return new ModelProviderValidation(false, ImageRejected(modelId, ex));
		}
	}

	// One tiny but complete request: a user turn pairing a text prompt with a small image.
	private static CreateMessageRequest ProbeRequest()
	{
		return new CreateMessageRequest
		{
			Messages = [
				Message.User(
					new TextBlock { Text = "Reply with ok." },
					new ImageBlock { Source = new Base64ImageSource { Data = TestImagePng, MediaType = ImageMediaType.Png } })
			],
			MaxTokens = ProbeMaxTokens,
		};
	}

	private static string ImageRejected(string modelId, ApiException ex)
	{
		return
			$"The model '{modelId}' rejected a test request containing an image: {Reported(ex)}. "
			+ "BridaVan drives the UI from screenshots, so it needs a model that accepts images. "
			+ "If you're unsure, use the BridaVan Hub or contact an BridaVan solution engineer at support@vendor.example.";
	}

	private static string Reported(ApiException ex)
	{
		// For example NotFound gives "404 NotFound", and with a detail "404 NotFound — detail".
		string? status = ex.StatusCode is { } code ? StatusLine(code) : null;
		string? reply = string.IsNullOrWhiteSpace(ex.Detail) ? null : ex.Detail;
		return (status, reply) switch
		{
			(not null, not null) => $"{status} — {reply}",
			(not null, null) => status,
			(null, not null) => reply,
			_ => ex.Message,
		};
	}

	private static string StatusLine(HttpStatusCode status)
	{
		return $"{(int)status} {status}";
	}

	private static bool IsOfficialAnthropicEndpoint(string? endpointUrl)
	{
		if (string.IsNullOrWhiteSpace(endpointUrl))
		{
			return true;
		}

		Uri? uri;
		return Uri.TryCreate(endpointUrl.Trim(), UriKind.Absolute, out uri)
			&& uri.Host.Equals(AnthropicApiHost, StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsTransportFailure(Exception ex, CancellationToken cancellationToken)
	{
		// A cancelled token makes even a transport exception propagate instead of being reported.
		return !cancellationToken.IsCancellationRequested
			&& ex is HttpRequestException or SocketException or IOException or TaskCanceledException;
	}

	private static bool IsBlankOrHttpUrl(string? endpointUrl)
	{
		Uri? uri;
		// Only absolute http and https URLs pass; a relative path or ftp: fails.
		return string.IsNullOrWhiteSpace(endpointUrl)
			|| Uri.TryCreate(endpointUrl.Trim(), UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
	}

	private static string InvalidEndpoint(string? endpointUrl)
	{
		return "The endpoint URL '" + endpointUrl + "' is not valid. Enter an address that starts with http:// or https://.";
	}

	private static string? NullIfBlank(string? value)
	{
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	}
}

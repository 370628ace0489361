namespace BridaVan.Shared;

public static class WellKnownEndpoints
{
	public const string AnthropicApi = "https://api.anthropic.com";
	public const string BridaVanAuth = "https://auth.vendor.example";
	/// <summary>
	/// Built from BridaVanAuth at compile time, so changing that base moves this endpoint too.
	/// </summary>
	public const string BridaVanAuthOpenIdConfiguration = $"{BridaVanAuth}/.well-known/openid-configuration";
	public const string BridaVanDocs = "https://docs.vendor.example";
	/// <summary>
	/// Docs guides are relative to BridaVanDocs and follow it if it changes.
	/// </summary>
	public const string ProjectsGuide = $"{BridaVanDocs}/docs/projects";
	public const string TestStatusesGuide = $"{BridaVanDocs}/docs/results/test-statuses";
	public const string VertexClaudeSetup =
		"https://docs.cloud.google.com/gemini-enterprise-agent-platform/models/partner-models/claude";
	public const string VertexClaudeModels =
		"https://platform.claude.com/docs/en/build-with-claude/claude-on-vertex-ai";
	public const string BridaVanModelGuide = "https://www.vendor.example/downloads/ai-models-inference-guide.pdf";
	public const string BridaVanPrivacyPolicy = "https://www.vendor.example/privacy-policy";
	public const string BridaVanTermsOfService = "https://www.vendor.example/terms-of-service/general";
	public const string AgentOsTermsOfService = "https://www.vendor.example/terms-of-service/agent-os";
	public const string BridaVanWebsite = "https://www.vendor.example";
	public const string BridaVanWelcomeVideo = "https://files.vendor.example/videos/desktop/desktop_onboarding.mp4";
	public const string BridaVanWelcomeVideoPoster = "https://files.vendor.example/videos/desktop/desktop_onboarding.jpg";
	/// <summary>
	/// The playlist id is used as written in this link.
	/// </summary>
	public const string BridaVanTutorialSeries = "https://www.youtube.com/playlist?list=PLACEHOLDER_PLAYLIST_ID";
	public const string AndroidSdkTerms = "https://developer.android.com/studio/terms";
	/// <summary>
	/// Format string: {0} receives a platform suffix, giving a name like
	/// RemoteDeviceController-26.7.1-{0}.zip; the version is fixed in the text.
	/// </summary>
	public const string AgentOsDownloadFormat =
		"https://files.vendor.example/releases/UIController/26.7.1/RemoteDeviceController-26.7.1-{0}.zip";
}

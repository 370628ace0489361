namespace BridaVan.Shared;

/// <summary>
/// Single source of truth for third-party endpoints hardcoded across the product.
/// Keep URLs here so changes — host migrations, scheme upgrades, locale routing —
/// land in one place; per-call-site duplicates drift silently.
/// </summary>
public static class WellKnownEndpoints {
    /// <summary>Anthropic Messages API host.</summary>
    public const string AnthropicApi = "https://api.anthropic.com";

    /// <summary>BridaVan authentication base URL.</summary>
    public const string BridaVanAuth = "https://auth.bridavan.com";

    /// <summary>OIDC discovery metadata of the BridaVan authentication host.</summary>
    public const string BridaVanAuthOpenIdConfiguration = BridaVanAuth + "/.well-known/openid-configuration";

    /// <summary>BridaVan help-center root.</summary>
    public const string BridaVanDocs = "https://docs.bridavan.com";

    /// <summary>Projects guide on the help center.</summary>
    public const string ProjectsGuide = BridaVanDocs + "/docs/projects";

    /// <summary>Setup docs for Claude models on Vertex AI.</summary>
    public const string VertexClaudeSetup = "https://docs.cloud.google.com/gemini-enterprise-agent-platform/models/partner-models/claude";

    /// <summary>Anthropic's platform docs for Claude on Vertex AI.</summary>
    public const string VertexClaudeModels = "https://platform.claude.com/docs/en/build-with-claude/claude-on-vertex-ai";

    /// <summary>BridaVan model inference guide PDF.</summary>
    public const string BridaVanModelGuide = BridaVanWebsite + "/downloads/bridavan-ai-models-inference-guide.pdf";

    /// <summary>BridaVan privacy policy (legal page).</summary>
    public const string BridaVanPrivacyPolicy = BridaVanWebsite + "/privacy-policy";

    /// <summary>BridaVan Software-as-a-Service terms of service (legal page).</summary>
    public const string BridaVanTermsOfService = BridaVanWebsite + "/terms-of-service/general";

    /// <summary>BridaVan Agent OS terms of service (legal page; separate agreement).</summary>
    public const string AgentOsTermsOfService = BridaVanWebsite + "/terms-of-service/agent-os";

    /// <summary>BridaVan marketing site root.</summary>
    public const string BridaVanWebsite = "https://www.bridavan.com";

    /// <summary>Welcome screen onboarding video (MP4).</summary>
    public const string BridaVanWelcomeVideo = FileStorage + "/videos/desktop/bridavan_desktop_onboarding.mp4";

    /// <summary>Welcome screen onboarding video poster image.</summary>
    public const string BridaVanWelcomeVideoPoster = FileStorage + "/videos/desktop/bridavan_desktop_onboarding.jpg";

    /// <summary>BridaVan tutorial series.</summary>
    public const string BridaVanTutorialSeries = "https://www.youtube.com/playlist?list=PLb6Bfc4EwEdQ";

    /// <summary>Android SDK license terms.</summary>
    public const string AndroidSdkTerms = "https://developer.android.com/studio/terms";

    /// <summary>
    /// "Install the BridaVan Agent OS" section of the quickstart guide.
    /// </summary>
    public const string AgentOsInstallGuide = BridaVanDocs + "/docs/quickstart#optional-install-agentos-to-automate-a-computer";

    /// <summary>
    /// Download URL for the BridaVan Agent OS zip. The {0} placeholder is
    /// substituted with a RID (e.g. <c>win-x64</c>) at the call site — keep the
    /// version constant here and bump it once when a new build ships.
    /// </summary>
    public const string AgentOsDownloadFormat = FileStorage + "/releases/UIController/26.7.1/RemoteDeviceController-26.7.1-{0}.zip";

    /// <summary>BridaVan public-asset CDN root (videos, release artifacts).</summary>
    private const string FileStorage = "https://files.bridavan.com";
}

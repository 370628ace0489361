namespace BridaVan.Shared.Analytics;

/// <summary>
/// The single source of truth for what the consent dialog says. One string set,
/// word for word, for every surface.
/// </summary>
public static class AnalyticsConsentText
{
    /// <summary>
    /// Bump when the wording changes, so a changed prompt is asked again.
    /// </summary>
    public const int Version = 2;

    public const string Title = "Help us improve BridaVan";

    /// <summary>
    /// Any edit to this wording or the lists below needs Version bumped so earlier answers are
    /// asked again.
    /// </summary>
    public const string Body =
        "With your permission, BridaVan Desktop sends usage data to BridaVan to improve the product, " +
        "never for sales or advertising. BridaVan works the same either way.";

    public const string PrivacyPolicyUrl = "https://www.bridavan.example/privacy-policy";
    public const string Checkbox = "Share usage data with BridaVan";
    public const string Question = "Share usage data with BridaVan?";
    public const string Yes = "Share usage data";
    public const string YesHint = "As listed above.";
    public const string No = "Don't share";
    public const string NoHint = "Nothing is sent. BridaVan works the same.";

    /// <summary>
    /// The whole consent in one block, for the plain-text and terminal fallback.
    /// </summary>
    public static string AsPlainText() =>
        $"{Title}\n\n{Body}\n\nShared:\n{Bullets(Shared)}\n\nNever shared:\n{Bullets(NeverShared)}\n\n{string.Join("\n", Terms)}\nPrivacy policy: {PrivacyPolicyUrl}";

    /// <summary>
    /// Each item is indented two spaces with a dash, e.g. "  - Your tests, prompts or results".
    /// </summary>
    private static string Bullets(IEnumerable<string> items) =>
        string.Join("\n", items.Select(i => "  - " + i));

    public static readonly IReadOnlyList<string> Shared =
    [
        "Features you use and how far the setup gets",
        "How many tests pass or fail, and on which kind of device",
        "App version, operating system and a random machine id",
        "Your setup answers: where you test, how you heard of BridaVan, your role",
    ];

    public static readonly IReadOnlyList<string> NeverShared =
    [
        "Your tests, prompts or results",
        "Names of your tests, projects or devices",
        "Screenshots or anything on your screen",
        "Project files, secrets or credentials",
    ];

    /// <summary>
    /// The withdraw instructions name a settings path and a CLI command; keep them in step with the
    /// real ones.
    /// </summary>
    public static readonly IReadOnlyList<string> Terms =
    [
        "BridaVan GmbH is responsible for this data; PostHog processes it for us in the EU. When you are signed in, it is linked to your BridaVan account and workspace.",
        "Withdraw anytime in Settings → Account → Usage data, or with bridavan config set analytics.consent denied.",
    ];
}

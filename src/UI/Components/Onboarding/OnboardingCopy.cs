using BridaVan.Shared.Analytics;
using BridaVan.Shared.Onboarding;

namespace BridaVan.UI.Components.Onboarding;

/// <summary>The onboarding flow's copy and choices, in one place.</summary>
public static class OnboardingCopy
{
    public const string Tagline = "Agentic testautomation.";
    public const string TaglineDetail = "Scale to thousands of tests a day with a system that stays stable, safe and self-improves across every device.";
    public const string ConsentTitle = "Help us improve BridaVan";
    /// <summary>
    /// This and ConsentNoHint both promise that BridaVan works the same without consent; keep the
    /// two in step when either changes.
    /// </summary>
    public const string ConsentBody = "With your permission, BridaVan Desktop sends usage data to BridaVan to improve the product, never for sales or advertising. BridaVan works the same either way.";
    public const string ConsentCheckbox = "Share usage data with BridaVan";

    /// <summary>
    /// A yes/no form of the choice ConsentCheckbox offers, with a hint line under each answer. The
    /// question repeats the checkbox wording.
    /// </summary>
    public const string ConsentQuestion = "Share usage data with BridaVan?";
    public const string ConsentYes = "Share usage data";
    public const string ConsentYesHint = "As listed above.";
    public const string ConsentNo = "Don't share";
    public const string ConsentNoHint = "Nothing is sent. BridaVan works the same.";

    public const string PrivacyPolicyUrl = "https://www.vendor.example/privacy-policy";

    /// <summary>Read from the shared consent text rather than copied here, so it can't drift.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> ConsentShared => AnalyticsConsentText.Shared;
    /// <summary>
    /// Comes from the same shared source as ConsentShared, for the same reason.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> ConsentNeverShared => AnalyticsConsentText.NeverShared;

    /// <summary>
    /// Each entry pairs an enum value with its label and an icon name; list order is display order.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<OnboardingChoice<HeardAboutChannel>> HeardAbout =
    [
        new(HeardAboutChannel.WebSearch,        "Web search",                "search"),
        new(HeardAboutChannel.AiAssistant,      "AI assistant (ChatGPT, Claude, …)", "sparkles"),
        new(HeardAboutChannel.LinkedIn,         "LinkedIn",                  "linkedin"),
        new(HeardAboutChannel.ColleagueRecommendation, "Recommendation from a colleague", "users"),
        new(HeardAboutChannel.BridaVanWebinar,        "BridaVan webinar",             "presentation"),
        new(HeardAboutChannel.ArticleOrTradePublication,    "Article or trade publication", "newspaper"),
        new(HeardAboutChannel.Conference,       "Conference",                "ticket"),
        new(HeardAboutChannel.YouTube,          "YouTube",                   "youtube"),
        new(HeardAboutChannel.Other,            "Other",                     "ellipsis"),
    ];

    /// <summary>
    /// As with HeardAbout, list order is display order. "(recommended)" is only label text.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<OnboardingChoice<UpdateChoice>> Updates =
    [
        new(UpdateChoice.Automatic,  "Install updates automatically (recommended)", "download"),
        new(UpdateChoice.NotifyOnly, "Only tell me when an update is available",    "bell"),
    ];

    /// <summary>
    /// Icon names may repeat across lists: "users" and "ellipsis" also appear in HeardAbout.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<OnboardingChoice<OnboardingRole>> Roles =
    [
        new(OnboardingRole.RunQaTests,     "I run QA tests",                   "clipboard-check"),
        new(OnboardingRole.ManageTestingTeam,"I manage a testing team",          "users"),
        new(OnboardingRole.ManageTestersAndBudget,"I manage testers and their budget","wallet"),
        new(OnboardingRole.BuildSoftware,    "I build software",                 "code"),
        new(OnboardingRole.Other,          "Other",                            "ellipsis"),
    ];
}

namespace BridaVan.Shared.Onboarding;

/// <summary>
/// Answers to onboarding questions; Other covers anything not listed.
/// </summary>
public enum OnboardingRole
{
	RunQaTests,
	ManageTestingTeam,
	ManageTestersAndBudget,
	BuildSoftware,
	Other,
}

public enum TestTarget
{
	Web,
	Android,
	Desktop,
	Ios,
}

public enum HeardAboutChannel
{
	WebSearch,
	AiAssistant,
	LinkedIn,
	ColleagueRecommendation,
	BridaVanWebinar,
	ArticleOrTradePublication,
	Conference,
	YouTube,
	Other,
}

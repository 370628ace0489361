namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>
/// How the user heard about BridaVan (<c>signed_in</c>'s <c>heard_about</c>, set by Hub-auth). The value
/// the user did not pick is <c>"other"</c> — exactly the value the engine's close-without-answer
/// capture emits.
/// </summary>
#pragma warning disable CA1027 // fixed shared wire dictionary
public enum HeardAbout {
	/// <summary>
	/// Other is also the value sent when the prompt closes unanswered, so it mixes an explicit
	/// choice with no answer.
	/// </summary>
	WebSearch,
	AiAssistant,
	LinkedIn,
	ColleagueRecommendation,
	BridaVanWebinar,
	ArticleOrTradePublication,
	Conference,
	YouTube,
	Other
}
#pragma warning restore CA1027

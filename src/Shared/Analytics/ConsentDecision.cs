using System.Text.Json.Serialization;

namespace BridaVan.Shared.Analytics;

/// <summary>
/// The user's answer to the analytics prompt. Undecided is what nothing has answered yet.
/// </summary>
public enum ConsentDecision
{
	/// <summary>
	/// The JSON names are the lower-case words, so renaming a member keeps stored values readable
	/// only if these strings stay.
	/// </summary>
	[JsonStringEnumMemberName("undecided")] Undecided,
	[JsonStringEnumMemberName("granted")] Granted,
	[JsonStringEnumMemberName("denied")] Denied,
}

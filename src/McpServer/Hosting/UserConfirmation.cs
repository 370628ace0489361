using BridaVan.Projects.Devices;
using BridaVan.TestCenter.Domain;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Hosting;

/// <summary>
/// Asking the person at the keyboard, through the connection they already trust.
/// </summary>
/// <remarks>
/// An agent must never be able to answer its own question. <c>confirm</c> is an argument it can set, under a "use
/// confirm: true when the user has already agreed" contract it can equally ignore, so the argument only counts when
/// the host cannot put a form on the user's screen; then a request without it is refused, and the refusal names the
/// call that lets the model carry a yes the user gave it in words.
/// </remarks>
public static class UserConfirmation
{
	/// <summary>
	/// Guards an operation behind the person's own answer, asked through whatever the host offers.
	/// </summary>
	/// <exception cref="ProjectOperationException">The client cannot be asked and the agent said nothing, or the person
	/// said no.</exception>
	public static async Task ConfirmAsync(ModelContextProtocol.Server.McpServer server, string question, bool confirm, CancellationToken cancellationToken)
	{
		if (!CanAsk(server.ClientCapabilities))
		{
			if (confirm)
			{
				return;
			}

			throw ProjectOperationException.Refused(
				ProjectRefusal.ConfirmationRequired,
				$"This needs the user's yes: {question} Ask the user, then call again with confirm=true.");
		}

		// An empty requested schema asks only for accept or decline, with no fields to fill.
		ElicitResult answer = await server.ElicitAsync(
			new()
			{
				Message = question,
				RequestedSchema = new(),
			},
			cancellationToken).ConfigureAwait(false);

		// A decline and a cancel are both treated as no.
		if (!answer.IsAccepted)
		{
			throw ProjectOperationException.Refused(
				ProjectRefusal.UserDeclined,
				$"The user said no to: {question} Do not try it again unless the user asks for it.");
		}
	}

	/// <summary>
	/// An approval that asks through the same connection.
	/// </summary>
	public static UserApproval For(ModelContextProtocol.Server.McpServer server, bool confirm) =>
		new(CanAsk(server.ClientCapabilities), (question, token) => ConfirmAsync(server, question, confirm, token));

	/// <summary>
	/// True when the client declared elicitation and either supports forms or declares no URL mode,
	/// which covers an empty elicitation capability; null capabilities mean it cannot be asked.
	/// </summary>
	private static bool CanAsk(ClientCapabilities? capabilities) =>
		capabilities?.Elicitation is { Form: not null } or { Url: null };
}

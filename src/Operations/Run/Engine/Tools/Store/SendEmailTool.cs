/*
 * Sends a plain-text email from a connected account on the agent's behalf. It resolves the sending
 * integration from the optional account value, checks the required fields, sends an OutgoingEmail,
 * and returns a text result naming the recipients and the sender address. Problems with the input
 * come back as error results rather than exceptions.
 */
using System.Text.Json.Nodes;

using BridaVan.Operations.Run.Engine.Integrations.Email;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// "Send Email" — the agent sends a message from one of the email accounts connected
/// under Integrations: "submit this request", "reply to that ticket", "notify the
/// approver". Sits beside the other curatable tools; the message body may reference run
/// variables, which resolve before it leaves, so a test can mail along data it
/// discovered mid-run.
/// </summary>
[StoreTool(
    Id = "send_email",
    Kind = ToolKind.Optional,
    Name = "Send Email",
    Icon = "send",
    Blurb = "Send a message from a connected account.",
    Details = "Lets a test send an email from an e-mail account you connected under "
        + "Extending → Integrations — to submit a request, reply to a message, or notify a "
        + "person as part of a workflow. The message is sent as plain text from the "
        + "connected account's address.",
    ConfigType = typeof(EmailToolBase.EmailToolConfig))]
public sealed class SendEmailTool : EmailToolBase
{
    /// <summary>
    /// The schema requires to, subject and body. Leaving out cc or account is valid input.
    /// </summary>
    public SendEmailTool() : base("send_email", "Send a plain-text email from a connected e-mail account.", new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["to"] = JsonSchema.String("Recipient address; several separated by commas."),
            ["subject"] = JsonSchema.String("Subject line."),
            ["body"] = JsonSchema.String("The message, as plain text."),
            ["cc"] = JsonSchema.String("Optional copy recipients, separated by commas."),
            ["account"] = JsonSchema.String("The sending account's address, when several are connected."),
        },
        ["required"] = new JsonArray("to", "subject", "body"),
    })
    {
    }

    public override async ValueTask<ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default)
    {
        (var integration, var problem) = ResolveIntegration(ReadString(input, "account"));
        if (integration is null)
        {
            return ToolResult.Error(problem);
        }

        var to = ReadString(input, "to");
        var subject = ReadString(input, "subject");
        var body = ReadString(input, "body");
        // Only to and subject must contain non-blank text. An empty or whitespace body passes;
        // only a missing body is rejected.
        if (string.IsNullOrWhiteSpace(to) || string.IsNullOrWhiteSpace(subject) || body is null)
        {
            return ToolResult.Error("Provide 'to', 'subject' and 'body' to send an email.");
        }

        var cc = ReadString(input, "cc");
        // Only exceptions that Boundary.Tolerates accepts become an error result carrying the
        // exception message. Any other exception escapes to the caller.
        try
        {
            await integration.SendAsync(new OutgoingEmail(to, subject, body, cc), cancellationToken)
                .ConfigureAwait(false);
            // The "(cc …)" part is added only when cc has non-blank text, so an absent or blank cc
            // leaves it out.
            return ToolResult.FromText(
                $"Email sent to {to}"
                + (string.IsNullOrWhiteSpace(cc) ? "" : $" (cc {cc})")
                + $" from {integration.Email}.");
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            return ToolResult.Error($"Sending email failed: {exception.Message}");
        }
    }
}

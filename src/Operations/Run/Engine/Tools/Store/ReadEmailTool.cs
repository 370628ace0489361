using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Reads the newest messages of a connected e-mail account (read-only: nothing is marked read), optionally only those
/// from a sender or with a subject containing a text — to check that an application sent what it should.
/// </summary>
[StoreTool(
    Id = "read_email",
    Kind = ToolKind.Optional,
    Name = "Read Email",
    Icon = "mail",
    Blurb = "Check the inbox of a connected account.",
    Details = "Lets a test read the newest messages of an e-mail account you connected under Extending → Integrations — "
        + "to confirm that a sign-up mail, a reset link or a notification arrived, and to take a code or link from it. "
        + "Messages are only read, never changed or marked as read.",
    ConfigType = typeof(EmailToolConfig))]
public sealed class ReadEmailTool : EmailToolBase
{
    private const int DefaultMax = 10;
    private const int MaxMax = 50;
    private const int MaxBodyChars = 4000;

    public ReadEmailTool() : base("read_email", "Read the newest emails of a connected e-mail account, newest first.", new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["from"] = JsonSchema.String("Only messages whose sender contains this text."),
            ["subject"] = JsonSchema.String("Only messages whose subject contains this text."),
            ["max"] = JsonSchema.Integer($"How many messages to read, newest first, 1 to {MaxMax}. Default {DefaultMax}."),
            ["account"] = JsonSchema.String("The account's address, when several are connected."),
        },
        ["required"] = new JsonArray(),
    })
    {
    }

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var (integration, problem) = ResolveIntegration(ReadString(input, "account"));
        if (integration is null)
            return ToolResult.Error(problem!);

        // A missing or non-integer value uses the default. Others are clamped, so 0 becomes 1 and
        // 120 becomes 50.
        var max = Math.Clamp(input["max"] is JsonValue v && v.TryGetValue(out int n) ? n : DefaultMax, 1, MaxMax);
        var from = ReadString(input, "from");
        var subject = ReadString(input, "subject");
        try
        {
            // The filters only narrow the newest max messages fetched. A match further back is not
            // searched for, which the no-match text says.
            var messages = (await integration.ReadRecentAsync(max, cancellationToken).ConfigureAwait(false))
                .Where(m => string.IsNullOrWhiteSpace(from) || m.From.Contains(from, StringComparison.OrdinalIgnoreCase))
                .Where(m => string.IsNullOrWhiteSpace(subject) || m.Subject.Contains(subject, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (messages.Count == 0)
                return ToolResult.FromText($"No matching message among the newest {max} of {integration.Email}.");

            var text = new StringBuilder();
            foreach (var m in messages)
            {
                // Only bodies over MaxBodyChars are cut, and they end with "…".
                var body = m.BodyText.Length > MaxBodyChars ? m.BodyText[..MaxBodyChars] + "…" : m.BodyText;
                // Invariant culture and the "u" format keep the date text the same on every
                // machine.
                text.Append(CultureInfo.InvariantCulture,
                    $"From: {m.From}\nTo: {m.To}\nDate: {m.Date:u}\nSubject: {m.Subject}\n\n{body.Trim()}\n\n---\n");
            }

            // Drops the separator written after the last message.
            return ToolResult.FromText(text.ToString().TrimEnd('-', '\n'));
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            return ToolResult.Error($"Reading email failed: {exception.Message}");
        }
    }
}

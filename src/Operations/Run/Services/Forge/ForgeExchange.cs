using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Shared.Pricing;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// The conversation with the model during a Forge. The opening turn carries the screenshots and
/// every follow-up is plain text. Each reply is read as a verdict by
/// <see cref="ForgeParsing.ParseVerdict"/>.
/// </summary>
public sealed class ForgeExchange(
    IForgeModelClient client,
    ModelPricingResolver pricing,
    ForgeExchange.AgentTasks agentTasks
) {
    /// <summary>
    /// Whether the surface can carry out an agent task for the user, as opposed to only writing
    /// the test.
    /// </summary>
    public enum AgentTasks {
        /// <summary>The surface cannot perform an agent task: Forge only ever produces a test.</summary>
        NotOffered,

        /// <summary>The surface can perform an agent task.</summary>
        Offered
    }

    /// <summary>
    /// Sends the whole conversation and reads the reply as a <see cref="ForgeVerdict"/>, with the
    /// cost of the call attached.
    /// </summary>
    public async Task<ForgeVerdict> VerifyAsync(IReadOnlyList<Message> messages,
        string system, CancellationToken cancellationToken
    ) {
        // No token cap is passed here, so a verdict call runs on the provider's own budget
        // everywhere; only the Hub ever receives a cap, and only when a caller supplies one.
        var (reply, cost) = await CompleteAsync(messages, system, null, cancellationToken);
        var (status, understanding, missingInfo, rejectionReason, agentSteps) =
            ForgeParsing.ParseVerdict(reply.Text);

        // A surface that cannot act on the machine must never offer to: downgrade to asking for
        // more information instead.
        if (status == VerdictStatus.AgentTask && agentTasks == AgentTasks.NotOffered) {
            // The downgrade happens after parsing and before the verdict is built, so the status
            // sent back to the model on later rounds is NeedsMoreInfo, never AgentTask.
            status = VerdictStatus.NeedsMoreInfo;
            // Steps are cleared together with the status so a downgraded verdict never carries
            // actions the surface cannot perform.
            agentSteps = "";
        }

        // The cost is attached even when the status was downgraded, because the call was made and
        // paid for either way.
        return new ForgeVerdict(status, understanding, missingInfo, rejectionReason, cost, agentSteps);
    }

    /// <summary>
    /// Runs a Forge prompt through the model and prices what it did.
    /// <para>
    /// An API failure that carries a detail is rethrown with that detail in its message, naming
    /// the image as the cause where the detail points at one.
    /// </para>
    /// </summary>
    public async Task<(ForgeReply reply, ForgeCost cost)> CompleteAsync(
        IReadOnlyList<Message> messages, string system, int? maxTokens, CancellationToken cancellationToken
    ) {
        ForgeReply reply;
        try {
            reply = await client.CompleteAsync(messages, system, maxTokens, cancellationToken);
        } catch (ApiException exception) when (exception.Detail is not null) {
            // Only failures with a detail are rewrapped; an ApiException without one propagates
            // unchanged to the caller.
            throw new InvalidOperationException(
                ForgeImages.Explain(exception.Detail) ?? $"{exception.Message} {exception.Detail}",
                exception);
        }

        // Pricing is looked up by the model id the reply reports, so a rate is found for the model
        // that actually answered rather than the one requested.
        var cost = ForgeParsing.ToCost(reply, await pricing.ResolveAsync(reply.ModelId));
        return (reply, cost);
    }

    /// <summary>
    /// The chat as it has stood so far, to hand back to the model: the opening question with its
    /// screenshots, then alternating text turns — the verdict it gave, and what the user said about
    /// it. <paramref name="closing"/> is appended to the last user turn.
    /// </summary>
    public static List<Message> Conversation(IReadOnlyList<ContentBlock> openingBlocks,
        string opening, IReadOnlyList<ForgeRound> rounds, string closing
    ) {
        // Capacity is exact: one user turn and one assistant turn per round, plus the final user
        // turn.
        var messages = new List<Message>(1 + rounds.Count * 2);
        var turn = opening;
        // With no rounds the loop never runs, and the single final turn carries the screenshots
        // together with the opening text and the closing.
        var firstTurn = true;
        foreach (var round in rounds) {
            // TrimEnd keeps trailing whitespace out of each turn; on the final turn it also keeps
            // the blank line before the closing at exactly two newlines.
            messages.Add(UserTurn(firstTurn ? openingBlocks : [], turn.TrimEnd()));
            messages.Add(Message.Assistant(VerdictJson(round.Verdict)));
            // The tester's reply to this round becomes the text of the next user turn, so the
            // turns alternate user, assistant, user and end on a user turn.
            turn = TesterTurn(round);
            firstTurn = false;
        }

        // Example: with two rounds the list holds five messages, opening+images, verdict, reply,
        // verdict, then the last reply followed by the closing.
        messages.Add(UserTurn(firstTurn ? openingBlocks : [], turn.TrimEnd() + "\n\n" + closing));
        return messages;
    }

    /// <summary>
    /// One user turn: the screenshots ride on the opening one and nowhere else.
    /// </summary>
    private static Message UserTurn(IReadOnlyList<ContentBlock> blocks, string text) =>
        blocks.Count == 0
            ? ForgeParsing.UserMessage(text)
            : Message.User([.. blocks, new TextBlock { Text = text }]);

    /// <summary>
    /// What the tester said, in the words they used. An empty answer to a question asks the model
    /// to use its best judgement; an empty answer otherwise says there is nothing to add.
    /// </summary>
    internal static string TesterTurn(ForgeRound round) =>
        !string.IsNullOrWhiteSpace(round.TesterReply) ? round.TesterReply.Trim()
        : !string.IsNullOrWhiteSpace(round.Verdict.MissingInfo)
            ? "(no answer — use your best judgement and say what you assumed)"
            : "(nothing to add)";

    /// <summary>
    /// The verdict serialised as the JSON object the model is asked to answer with.
    /// </summary>
    internal static string VerdictJson(ForgeVerdict verdict) =>
        System.Text.Json.JsonSerializer.Serialize(new {
            status = ForgeParsing.StatusWord(verdict.Status),
            understanding = verdict.Understanding,
            missing = verdict.MissingInfo,
            rejection_reason = verdict.RejectionReason,
            agent_steps = verdict.AgentSteps
        });
}

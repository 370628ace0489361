using BridaVan.Conversations.Truncation;
using BridaVan.Messages;
using Xunit;

namespace BridaVan.Tests.Agent;

public class TruncationTests
{
    [Fact]
    public async Task A_long_conversation_is_cut_to_the_first_instruction_a_summary_and_the_recent_turns()
    {
        var summarizer = new ScriptedProvider(Message.Assistant("SUMMARY: opened settings"));
        // The loop below adds 8 turns of 2 messages to 1 instruction, so 17 messages, well over
        // maxMessages 8.
        var strategy = new SummarizingTruncationStrategy(nMessagesToKeep: 3, maxMessages: 8, summarizationProvider: summarizer);
        strategy.Reset([Message.User("test the settings page")]);
        for (var turn = 1; turn <= 8; turn++)
        {
            strategy.AppendMessage(Message.Assistant($"step {turn}"));
            strategy.AppendMessage(Message.User($"result {turn}"));
        }

        await strategy.TruncateIfNeededAsync();

        // Truncation only shortens the view sent on; the full history keeps all 17 messages.
        Assert.Equal(17, strategy.FullMessages.Count);
        var texts = strategy.TruncatedMessages.Select(m => ((TextBlock)m.Content[0]).Text).ToList();
        Assert.Equal("test the settings page", texts[0]);
        Assert.Equal("SUMMARY: opened settings", texts[2]);
        // TakeLast(3) keeps "result 7", "step 8", "result 8": the last nMessagesToKeep messages
        // stay verbatim.
        Assert.Equal(new[] { "step 7", "result 7", "step 8", "result 8" }.TakeLast(3), texts.TakeLast(3));
        // The summary is placed as a user message, not with the summarizer's assistant role.
        Assert.Equal(MessageRole.User, strategy.TruncatedMessages[2].Role);
        // The summarizer saw the whole history followed by the instruction to summarize it.
        var sent = Assert.Single(summarizer.Requests).Messages;
        Assert.Equal(MessageRole.User, sent[^1].Role);
        Assert.Contains("summary", ((TextBlock)sent[^1].Content[0]).Text);
        // At least 18: the 17 history messages plus the closing instruction to summarize.
        Assert.True(sent.Count > 17);
    }

    [Fact]
    public async Task A_short_conversation_is_left_alone()
    {
        var summarizer = new ScriptedProvider();
        var strategy = new SummarizingTruncationStrategy(nMessagesToKeep: 3, maxMessages: 8, summarizationProvider: summarizer);
        strategy.Reset([Message.User("go"), Message.Assistant("ok"), Message.User("next")]);
        strategy.AppendMessage(Message.Assistant("done"));

        await strategy.TruncateIfNeededAsync();

        // Four messages is under maxMessages 8, so no summary is requested.
        Assert.Equal(4, strategy.TruncatedMessages.Count);
        Assert.Empty(summarizer.Requests);
    }
}

using BridaVan.Operations.Run.Engine.Integrations.Email;
using BridaVan.TestCenter.Services;
using Xunit;

namespace BridaVan.Tests.Runs;

/// <summary>The decisions of the email and file-watch triggers (003): what starts a run and what is remembered.</summary>
public sealed class TriggerRuleTests
{
    private static EmailMessage Mail(string from, string subject, string id) =>
        new(from, "qa@example.com", subject, DateTimeOffset.UnixEpoch, "body", id);

    [Fact]
    public void An_email_trigger_starts_nothing_on_its_first_poll_and_then_only_for_new_mail_its_rule_matches()
    {
        // Subject matches the wildcard "Build ?.0*" taken literally ('.' is no regex) and the sender is not a bot.
        var rule = new EmailMatchRule(MatchCombinator.All,
        [
            new EmailCondition(EmailField.Subject, EmailOperator.Matches, "Build ?.0*"),
            new EmailCondition(EmailField.From, EmailOperator.DoesNotContain, "bot"),
        ]);
        var trigger = new EmailTrigger { Id = "mail", IntegrationId = "inbox", Match = rule };
        var old = Mail("dev@example.com", "Build 1.0 ready", "old");

        var seeded = trigger.Evaluate([old]);
        Assert.Empty(seeded.ToFire);
        Assert.True(seeded.Changed);

        var fresh = Mail("dev@example.com", "build 2.0 ready", "new");
        var next = seeded.Next.Evaluate([old, fresh, Mail("bot@example.com", "Build 3.0", "b"), Mail("dev@example.com", "Build 4x0", "x")]);
        Assert.Equal(["new"], next.ToFire.Select(m => m.MessageId));

        // Seen mail is never fired again; moving to another mailbox reprimes the trigger.
        Assert.False(next.Next.Evaluate([old, fresh]).Changed);
        Assert.Empty(next.Next.Retargeted("other", rule, "").Evaluate([fresh]).ToFire);
    }

    [Fact]
    public void A_file_watch_on_all_paths_carries_a_change_until_every_path_has_one_and_an_unreadable_path_keeps_its_baseline()
    {
        var trigger = new FileWatchTrigger { Id = "files", Match = FileWatchMatch.All, Paths = [new("a", false), new("b", false)] };
        var seeded = trigger.Evaluate(new Dictionary<string, string> { ["a"] = "1", ["b"] = "1" });
        Assert.False(seeded.Fire);

        var onlyA = seeded.Next.Evaluate(new Dictionary<string, string> { ["a"] = "2", ["b"] = "1" });
        Assert.False(onlyA.Fire);
        Assert.Equal(["a"], onlyA.Next.PendingPaths);

        // b could not be read (no reading): it neither fires nor loses its fingerprint.
        var unreadable = onlyA.Next.Evaluate(new Dictionary<string, string> { ["a"] = "2" });
        Assert.False(unreadable.Fire);
        Assert.Equal("1", unreadable.Next.Fingerprints["b"]);

        var both = unreadable.Next.Evaluate(new Dictionary<string, string> { ["a"] = "2", ["b"] = "2" });
        Assert.True(both.Fire);
        Assert.Equal(["a", "b"], both.FiredBy);
        Assert.Empty(both.Next.PendingPaths);
    }
}

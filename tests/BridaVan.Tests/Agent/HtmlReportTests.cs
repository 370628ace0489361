/*
 * Checks the HTML report that SimpleHtmlReporter writes: its framing, the token usage, how message
 * text is escaped, that a cancelled generation loses no messages, and that a CompositeReporter
 * passes a usage summary on to the reporter it wraps. Each test makes its own temporary folder and
 * deletes it in finally, so one test's report files never count toward another test's
 * Assert.Single.
 */
using BridaVan.Reporting;
using BridaVan.Statistics;
using Xunit;

namespace BridaVan.Tests.Agent;

public class HtmlReportTests
{
    [Fact]
    public async Task A_report_has_the_header_with_token_usage_the_messages_and_the_footer()
    {
        var dir = Directory.CreateTempSubdirectory("bridavan-report-").FullName;
        try
        {
            var reporter = new SimpleHtmlReporter(dir);
            // The angle brackets must come out escaped as &lt; and &gt;, not as a tag.
            reporter.AddMessage(Role.User, "act: \"open <settings>\"");
            reporter.AddUsageSummary(new UsageSummary { InputTokens = 1234, OutputTokens = 56, TotalCost = 0.01, Currency = "USD" });

            await reporter.GenerateAsync();

            var html = File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "report_*.html")));
            Assert.StartsWith("<!DOCTYPE html>", html);
            Assert.Contains("Input Tokens", html);
            // 1234 input tokens are shown with a thousands separator.
            Assert.Contains("1,234", html);
            Assert.Contains("open &lt;settings&gt;", html);
            // The file must end with a newline after </html>.
            Assert.EndsWith("</html>\n", html);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task A_report_generated_again_after_a_cancelled_one_keeps_the_messages()
    {
        var dir = Directory.CreateTempSubdirectory("bridavan-report-").FullName;
        try
        {
            var reporter = new SimpleHtmlReporter(dir);
            reporter.AddMessage(Role.User, "open the settings page");

            // The token is cancelled before the call starts, so GenerateAsync throws. The call
            // that follows must still find the message.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => reporter.GenerateAsync(new CancellationToken(true)));
            await reporter.GenerateAsync();

            // Any matching file will do, because the test doesn't check whether the cancelled call
            // left a file.
            Assert.Contains(Directory.GetFiles(dir, "report_*.html"), path => File.ReadAllText(path).Contains("open the settings page"));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task A_usage_summary_given_to_a_composite_reporter_reaches_the_report_it_wraps()
    {
        var dir = Directory.CreateTempSubdirectory("bridavan-report-").FullName;
        try
        {
            // Typed as IReporter so that the calls go through the interface.
            IReporter reporter = new CompositeReporter([new SimpleHtmlReporter(dir)]);
            reporter.AddMessage(Role.User, "open the settings page");
            reporter.AddUsageSummary(new UsageSummary { InputTokens = 1234, OutputTokens = 56, TotalCost = 0.01, Currency = "USD" });

            await reporter.GenerateAsync();

            var html = File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "report_*.html")));
            Assert.Contains("Input Tokens", html);
            Assert.Contains("1,234", html);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}

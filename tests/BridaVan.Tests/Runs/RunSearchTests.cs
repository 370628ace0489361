using BridaVan.Operations.Run.Components.Runs;
using BridaVan.Operations.Run.Engine.Runs;
using Xunit;

namespace BridaVan.Tests.Runs;

public class RunSearchTests
{
    private static RunSummary Run(string title, RunSource? source, DateTimeOffset? at) =>
        new() { Folder = title, FullPath = "/r/" + title, DisplayName = title, Tests = [], Label = title, Source = source, StartedAt = at };

    [Fact]
    public void Search_matches_query_window_and_source_together()
    {
        var day = new DateTimeOffset(2026, 5, 1, 0, 0, 0, TimeSpan.Zero);
        // Only Scheduled runs from `day` on pass the filter, and the query "login" must also
        // match.
        var search = new RunSearch("login", RunFilter.None.With(RunSource.Scheduled, true) with { From = day });

        // "login" matches the title "Login flow", so the query ignores case.
        Assert.True(search.Matches(Run("Login flow", RunSource.Scheduled, day.AddHours(1))));
        Assert.False(search.Matches(Run("Login flow", RunSource.Manual, day.AddHours(1))));
        // A run with no source never passes a source filter.
        Assert.False(search.Matches(Run("Login flow", null, day.AddHours(1))));
        Assert.False(search.Matches(Run("Login flow", RunSource.Scheduled, day.AddHours(-1))));
        Assert.False(search.Matches(Run("Checkout", RunSource.Scheduled, day.AddHours(1))));
    }
}

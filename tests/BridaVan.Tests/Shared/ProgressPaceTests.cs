using BridaVan.Shared;
using Xunit;

namespace BridaVan.Tests.Shared;

public class ProgressPaceTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Estimates_linearly_from_the_anchor_once_enough_progress_and_time_passed()
    {
        var pace = new ProgressPace();
        Assert.Null(pace.Observe(10, T0));
        Assert.Null(pace.Observe(11, T0.AddSeconds(10)));          // 1 point: too little progress
        Assert.Null(pace.Observe(20, T0.AddSeconds(2)));           // 2 s: too little time
        Assert.Equal(TimeSpan.FromSeconds(80), pace.Observe(20, T0.AddSeconds(10))); // 10 points in 10 s, 80 left
    }

    [Fact]
    public void A_lower_percentage_restarts_the_anchor_and_null_resets()
    {
        var pace = new ProgressPace();
        pace.Observe(50, T0);
        Assert.Null(pace.Observe(10, T0.AddSeconds(100)));          // went back: new anchor at 10
        Assert.Equal(TimeSpan.FromSeconds(80), pace.Observe(20, T0.AddSeconds(110)));
        Assert.Null(pace.Observe(null, T0.AddSeconds(120)));
        Assert.Null(pace.Observe(30, T0.AddSeconds(200)));          // anchor restarted by the null
    }
}

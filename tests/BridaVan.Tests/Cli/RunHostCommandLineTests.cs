using BridaVan.Run.Host;
using Xunit;

namespace BridaVan.Tests.Cli;

/// <summary>The run host's command line (015): one program, three modes.</summary>
public sealed class RunHostCommandLineTests
{
    private readonly List<string> _calls = [];

    private RunHostCommandLine CommandLine() => new(
        (interval, idleEnd, _) => { _calls.Add($"host {interval?.TotalSeconds} {idleEnd}"); return Task.FromResult(0); },
        _ => { _calls.Add("worker"); return Task.FromResult(0); },
        _ => { _calls.Add("login"); return Task.FromResult(0); });

    private Task<int> InvokeAsync(params string[] args) =>
        CommandLine().InvokeAsync(args, new StringWriter(), new StringWriter(), CancellationToken.None);

    [Fact]
    public async Task Each_flag_starts_its_mode()
    {
        Assert.Equal(0, await InvokeAsync("--worker"));
        Assert.Equal(0, await InvokeAsync("--login"));
        Assert.Equal(0, await InvokeAsync("--trigger-interval", "0.5", "--idle-end"));
        Assert.Equal(0, await InvokeAsync());
        // No flags starts the host with no interval and idle-end off, hence the empty slot in
        // "host  False".
        Assert.Equal(["worker", "login", "host 0.5 True", "host  False"], _calls);
    }

    [Fact]
    public async Task Worker_and_login_together_are_a_usage_error()
    {
        // Two modes at once and an unknown flag both exit 2 before any mode starts.
        Assert.Equal(2, await InvokeAsync("--worker", "--login"));
        Assert.Equal(2, await InvokeAsync("--unknown"));
        Assert.Empty(_calls);
    }
}

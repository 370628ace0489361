using System.Diagnostics;
using System.Text;
using Xunit;

namespace BridaVan.Tests.Hosts;

/// <summary>
/// The desktop program (040) as README starts it on Linux: its window under Xvfb, the macOS tool
/// stand-ins, the sign-in, hub and licence stand-ins. Photino logs each page the router goes to.
/// </summary>
public sealed class DesktopStartTests
{
    [Fact]
    public async Task The_desktop_opens_on_its_sign_in_screen_and_signing_in_reaches_its_start_screen()
    {
        // AppContext.BaseDirectory ends in a separator, so five ".." go from
        // tests/BridaVan.Tests/bin/<config>/net10.0/ up to the repository root.
        var repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        // The parent of the framework folder is the build configuration (for example Debug), so
        // the desktop build that matches the test's own configuration is started.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var program = Path.Combine(repo, "BridaVan.Desktop.Mac/bin", configuration, "net10.0/BridaVan.Desktop.dll");
        await using var signIn = await StandIn.StartAsync("signin");
        await using var hub = await StandIn.StartAsync("hub");
        await using var licence = await StandIn.StartAsync("licence");
        var home = Directory.CreateTempSubdirectory("bridavan-desktop-").FullName;
        // A user past onboarding, so the start screen follows the sign-in.
        Directory.CreateDirectory(Path.Combine(home, ".config/BridaVan/local"));
        File.WriteAllText(Path.Combine(home, ".config/BridaVan/local/onboarding_completed"), "true");
        Run(null, "sh", Path.Combine(repo, "stubs/macos/install.sh"));

        // Takes the first X display from 70 to 99 that has no lock file; First throws if all 30
        // are taken.
        var display = Enumerable.Range(70, 30).First(n => !File.Exists($"/tmp/.X{n}-lock"));
        using var xvfb = Process.Start("Xvfb", $":{display} -screen 0 1440x960x24 -nolisten tcp")!;
        var start = new ProcessStartInfo("dotnet", [program]) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in new Dictionary<string, string>
        {
            ["DISPLAY"] = $":{display}", ["HOME"] = home, ["XDG_CONFIG_HOME"] = Path.Combine(home, ".config"),
            ["XDG_DATA_HOME"] = Path.Combine(home, ".local/share"), ["BRIDAVAN_STUB_KEYCHAIN"] = Path.Combine(home, "keychain"),
            ["BRIDAVAN_STUB_MACOS_LOG"] = Path.Combine(home, "macos.log"), ["BROWSER"] = Path.Combine(repo, "stubs/macos/browser"),
            ["PATH"] = Path.Combine(repo, "stubs/macos/xdg") + ":" + Environment.GetEnvironmentVariable("PATH"),
            ["Auth0__Authority"] = signIn.Url, ["Auth0__ClientId"] = "bridavan-desktop",
            ["BridaVan__WorkspaceEndpoint"] = hub.Url.TrimEnd('/'), ["BridaVan__InferenceEndpoint"] = hub.Url,
            ["BridaVan__LicenseEndpoint"] = licence.Url,
        })
            start.Environment[name] = value;
        var log = new StringBuilder();
        using var desktop = new Process { StartInfo = start };
        // The output handlers run on other threads, so every use of the builder takes its lock, as
        // Text does.
        desktop.OutputDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
        desktop.ErrorDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
        try
        {
            desktop.Start();
            desktop.BeginOutputReadLine();
            desktop.BeginErrorReadLine();

            await Until(log, "\"Navigate\",\"/welcome\"");
            // Once the sign-in screen is drawn the focus moves to its heading; the next stop is "Sign in".
            await Until(log, "\"Navigate\",\"/welcome\"", "focusBySelector");
            await Task.Delay(2000);
            // --sync waits for the window. Tab moves the focus from the heading to "Sign in" and
            // Return presses it.
            Run($":{display}", "xdotool", "search", "--sync", "--name", "BridaVan Desktop", "windowfocus", "--sync", "key", "Tab", "Return");
            // The start screen is the "/" route.
            await Until(log, "\"Navigate\",\"/\"");

            Assert.True(File.Exists(Path.Combine(home, "keychain/com.bridavan.desktop.mac/auth_tokens")));
            Assert.DoesNotContain("NotifyUnhandledException", Text(log));
        }
        finally
        {
            // This runs even when an assertion fails, so no desktop, Xvfb or temp home is left
            // behind.
            if (!desktop.HasExited) desktop.Kill(entireProcessTree: true);
            Run(null, "kill", xvfb.Id.ToString());
            Directory.Delete(home, recursive: true);
        }
    }

    private static string Text(StringBuilder log) { lock (log) return log.ToString(); }

    private static async Task Until(StringBuilder log, string seen, string? then = null)
    {
        // The second text counts only if it appears after the first one's position in the log.
        bool Seen(string text) => text.IndexOf(seen) is var at and >= 0 && (then is null || text.IndexOf(then, at) > 0);
        // Polls every 250 ms and fails with the whole log after about 120 s.
        for (var waited = 0; !Seen(Text(log)); waited += 250)
        {
            if (waited > 120_000) Assert.Fail($"never saw {seen}:\n{Text(log)}");
            await Task.Delay(250);
        }
    }

    private static void Run(string? display, string file, params string[] args)
    {
        var start = new ProcessStartInfo(file, args);
        // DISPLAY is set only for commands that need the X server.
        if (display is not null) start.Environment["DISPLAY"] = display;
        using var process = Process.Start(start)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Drivers.Playwright;
using BridaVan.Models;
using BridaVan.Surface;
using BridaVan.Tools;
using Xunit;

namespace BridaVan.Tests.Drivers;

/// <summary>
/// The web driver opens local pages in Debian's chromium (no browser download): its target's tools
/// navigate and read the page.
/// </summary>
public class WebBrowserDriverTests
{
    [Fact]
    public async Task Opens_a_local_page_and_its_tools_navigate_and_read_the_title()
    {
        // This must run before the driver starts Playwright, since it sets the browsers path for
        // the whole process.
        DebianChromium.UseForPlaywright();
        var dir = Directory.CreateTempSubdirectory("bridavan-web-").FullName;
        var first = Path.Combine(dir, "first.html");
        var second = Path.Combine(dir, "second.html");
        await File.WriteAllTextAsync(first, "<html><head><title>First page</title></head><body>one</body></html>");
        await File.WriteAllTextAsync(second, "<html><head><title>Second page</title></head><body>two</body></html>");

        var driver = new WebBrowserDriver(new WebClientSpec(Headless: true, StartUrl: new Uri(first).AbsoluteUri), "web");
        try
        {
            await driver.InitAsync();
            var target = Assert.Single(driver.Targets);
            await target.BindAsync(ModelVision.Default);
            var tools = target.BuildTools().ToDictionary(t => t.Name);

            Assert.Contains("First page", Text(await tools["playwright_get_page_title_tool"].InvokeAsync([])));
            await tools["playwright_goto_tool"].InvokeAsync(new JsonObject { ["url"] = new Uri(second).AbsoluteUri });
            Assert.Contains("Second page", Text(await tools["playwright_get_page_title_tool"].InvokeAsync([])));
        }
        finally
        {
            // Destroying in finally keeps a failed assertion from leaving the browser running.
            await driver.DestroyAsync();
        }
    }

    /// <summary>
    /// The serialized content is enough for a substring check on the title.
    /// </summary>
    private static string Text(ToolResult result) => JsonSerializer.Serialize(result.Content);
}

/// <summary>
/// Points Playwright at Debian's chromium: a browsers directory (PLAYWRIGHT_BROWSERS_PATH) in which
/// the chromium and headless-shell builds Playwright expects link to /usr/bin/chromium and are marked
/// installed, so its install step downloads nothing. README "Web browsers" describes the same.
/// </summary>
internal static class DebianChromium
{
    public static void UseForPlaywright()
    {
        // An existing browsers path is left as is.
        if (Environment.GetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH") is { Length: > 0 })
        {
            return;
        }
        var root = Path.Combine(Path.GetTempPath(), "bridavan-playwright-browsers");
        // The browsers.json shipped in the Playwright package gives the revision of each build it
        // expects.
        var browsers = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, ".playwright", "package", "browsers.json")))!["browsers"]!.AsArray();
        // Directory name is the build name with - turned into _, plus its revision.
        // chromium-headless-shell at revision r gives chromium_headless_shell-r.
        string Dir(string name) => Path.Combine(root, $"{name.Replace('-', '_')}-{browsers.First(b => (string)b!["name"]! == name)!["revision"]}");
        // ffmpeg gets only its directory and marker, no executable link.
        foreach (var (name, executable) in new[] { ("chromium", "chrome"), ("chromium-headless-shell", "headless_shell"), ("ffmpeg", null) })
        {
            var dir = Dir(name);
            Directory.CreateDirectory(Path.Combine(dir, "chrome-linux"));
            var link = Path.Combine(dir, "chrome-linux", executable ?? "");
            // An existing link is kept, so repeated runs don't fail creating it.
            if (executable is not null && !File.Exists(link))
            {
                File.CreateSymbolicLink(link, "/usr/bin/chromium");
            }
            // Marker file that makes the build count as installed.
            File.WriteAllText(Path.Combine(dir, "INSTALLATION_COMPLETE"), "");
        }
        Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", root);
    }
}

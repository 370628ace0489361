using BridaVan.DesignSystem.Gallery;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BridaVan.Tests.DesignSystem;

/// <summary>Renders the /design-system gallery to HTML through the BlazorBlueprint stand-in.</summary>
public class DesignSystemGalleryTests
{
    private static async Task<(string Html, NavigationManager Nav)> RenderAsync(bool showGallery)
    {
        await using var services = StaticRender.Services("/design-system", showGallery).BuildServiceProvider();
        return (await StaticRender.HtmlAsync<DesignSystemGallery>(services), services.GetRequiredService<NavigationManager>());
    }

    [Fact]
    public async Task Shows_every_section_with_its_parts()
    {
        var (html, _) = await RenderAsync(showGallery: true);

        foreach (var heading in new[] { "Full-page flow", "Context menu", "Progress", "Dashboard tiles" })
            Assert.Contains($"<h2 class=\"bridavan-gallery__heading\">{heading}</h2>", html);
        // Dashboard tiles: a Stat with its unit, a Trend of 42 against 35, the suite's bar split 12/2/7.
        Assert.Contains("<span class=\"bridavan-stat__value\">21</span><span class=\"bridavan-stat__unit\">tests</span>", html);
        Assert.Contains("↑ 7 (20%)", html);
        Assert.Contains("style=\"width:57.14%\" title=\"12 passed\"", html);
        Assert.Contains("<h3 class=\"bridavan-tile__title\">Test plans</h3>", html);
        // The Pixel 8 row shows its error in the fail tone, not its detail.
        Assert.Contains("bridavan-tone--fail\">The emulator did not boot within 120 s.</span>", html);
        // The context menu sample is open: a disabled item keeps its reason, the delete item reads destructive.
        Assert.Contains("title=\"Nothing failed in this run\"", html);
        Assert.Contains("bridavan-context-menu__item is-destructive", html);
        Assert.Contains("<kbd class=\"bridavan-context-menu__shortcut\">⌘C</kbd>", html);
        // BlazorBlueprint parts render through the stand-in: a progress bar at 42 %, icons as named placeholders.
        Assert.Contains("aria-valuenow=\"42\"", html);
        Assert.Contains("data-icon=\"list-todo\"", html);
        // The option select names the chosen value ("ahash") by its choice's label.
        Assert.Contains("bb-select-value\">Average hash (faster)</span>", html);
        // The full-page flow stays closed until its button opens it.
        Assert.DoesNotContain("aria-label=\"Sample flow\"", html);
    }

    [Fact]
    public async Task A_build_without_the_gallery_sends_it_to_not_found()
    {
        var (_, nav) = await RenderAsync(showGallery: false);
        Assert.Equal("http://localhost/not-found", nav.Uri);
    }
}

/*
 * Helpers for rendering Blazor components to HTML in tests, outside any browser. Services builds a
 * service collection with the design system and component library, a fixed localhost navigation
 * and a JS runtime that fails every call; each test adds its own services to it. HtmlAsync then
 * renders a component through an HtmlRenderer and returns its decoded markup. Capture wraps a
 * component so that a test can hold the live instance and call into it after rendering. SignedIn
 * and NoShell are ready to register where a page needs a user or a shell launcher.
 */
using System.Security.Claims;
using BlazorBlueprint.Components;
using BridaVan.DesignSystem;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;

namespace BridaVan.Tests;

/// <summary>What the page tests share: a screen rendered to HTML with its services, as the programs register them.</summary>
internal static class StaticRender
{
    internal sealed class Navigation : NavigationManager
    {
        public Navigation(string path) => Initialize("http://localhost/", "http://localhost" + path);
        protected override void NavigateToCore(string uri, NavigationOptions options) => Uri = ToAbsoluteUri(uri).ToString();
    }

    internal sealed class NoJs : IJSRuntime
    {
        /// <summary>
        /// Any interop call fails with a JSException, so a component that reaches for JS during
        /// rendering shows up as an error in the test.
        /// </summary>
        public ValueTask<T> InvokeAsync<T>(string identifier, object?[]? args) => throw new JSException("no JS in a static render");
        /// <summary>
        /// The cancellation token is ignored; the call fails the same way as the overload without
        /// one.
        /// </summary>
        public ValueTask<T> InvokeAsync<T>(string identifier, CancellationToken cancellationToken, object?[]? args) => InvokeAsync<T>(identifier, args);
    }

    internal sealed class SignedIn : AuthenticationStateProvider
    {
        /// <summary>
        /// Builds a new principal on every call; the identity has a non-empty authentication type,
        /// which is what makes IsAuthenticated true.
        /// </summary>
        public override Task<AuthenticationState> GetAuthenticationStateAsync() =>
            Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "tester")], "test"))));
    }

    /// <summary>
    /// Opening a file does nothing, so no external program starts during a test.
    /// </summary>
    internal sealed class NoShell : IShellLauncher { public void OpenWithDefaultApp(string fullPath) { } }

    /// <summary>Renders <typeparamref name="T"/> (opened, when <see cref="Open"/>) and hands it to the test.</summary>
    internal sealed class Capture<T> : ComponentBase where T : IComponent
    {
        [Parameter]
        public Action<T> Captured { get; set; } = _ => { };

        [Parameter]
        public bool Open { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<T>(0);
            // Open is passed only when set, so a component without an Open parameter can still be
            // wrapped; Blazor rejects a parameter that a component does not declare.
            if (Open)
                builder.AddComponentParameter(1, "Open", true);
            // Hands the instance created for T to Captured, which lets the test keep it and call
            // its methods after the render.
            builder.AddComponentReferenceCapture(2, component => Captured((T)component));
            builder.CloseComponent();
        }
    }

    /// <summary>The design system and the BlazorBlueprint stand-in, a navigation at <paramref name="path"/> and no JS.</summary>
    internal static IServiceCollection Services(string path, bool showGallery = false) => new ServiceCollection()
        .AddDesignSystem(showGallery)
        .AddBlazorBlueprintComponents()
        .AddSingleton<NavigationManager>(new Navigation(path))
        .AddSingleton<IJSRuntime, NoJs>();

    /// <summary>The component's HTML, entities decoded.</summary>
    internal static async Task<string> HtmlAsync<T>(IServiceProvider services, IDictionary<string, object?>? parameters = null) where T : IComponent
    {
        // The renderer and the components it rendered are disposed when this method returns, after
        // the HTML has been taken.
        await using var renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);
        // Rendering and ToHtmlString both run on the renderer's dispatcher; a null parameter
        // dictionary renders with no parameters.
        var html = await renderer.Dispatcher.InvokeAsync(async () =>
            (await renderer.RenderComponentAsync<T>(parameters is null ? ParameterView.Empty : ParameterView.FromDictionary(parameters))).ToHtmlString());
        // Decoding entities lets assertions use plain text, for example "…" or quotes, as written.
        return System.Net.WebUtility.HtmlDecode(html);
    }
}

// Compile-only stand-in for the package's AddWindowsFormsBlazorWebView (the package is not served
// here). It registers nothing.
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>Registers the services a <c>BlazorWebView</c> needs.</summary>
    public static IServiceCollection AddWindowsFormsBlazorWebView(this IServiceCollection services) => services;
}

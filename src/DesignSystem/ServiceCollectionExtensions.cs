using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.DesignSystem;

/// <summary>Wires the design system into the application's dependency injection.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Call once in the host's <c>Program.cs</c>. Pass
    /// <c>builder.Environment.IsDevelopment()</c> so the tour replay button shows
    /// itself in development and stays hidden elsewhere.
    /// </summary>
    public static IServiceCollection AddDesignSystem(this IServiceCollection services, bool isDevelopment)
        => services
            .AddSingleton(new DesignSystemOptions(isDevelopment))
            // Scoped, not singleton: belongs to one circuit, i.e. one connection.
            .AddScoped<PageAsideMemory>();
}

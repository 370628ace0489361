using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BridaVan;

/// <summary>
/// Registers BridaVan agents in a <see cref="IServiceCollection"/>.
/// </summary>
/// <remarks>
/// Each agent is registered as a singleton; callers may resolve it by its concrete type.
/// <code>
/// services.AddBridaVanComputerAgent();
/// </code>
/// </remarks>
public static class BridaVanServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="ComputerAgent"/> with default constructor options.
    /// </summary>
    /// <param name="services">The service collection to register into.</param>
    /// <param name="configure">Optional callback to configure <see cref="ComputerAgentOptions"/>.</param>
    /// <returns>The same <see cref="IServiceCollection"/> for chaining.</returns>
    public static IServiceCollection AddBridaVanComputerAgent(
        this IServiceCollection services,
        Action<ComputerAgentOptions>? configure = null)
    {
        // TryAdd keeps the first registration, so a second call with a different configure
        // callback is ignored.
        services.TryAddSingleton(provider =>
        {
            // The factory runs on first resolution, not at registration, so configure is invoked
            // then and exactly once per container.
            var options = new ComputerAgentOptions();
            configure?.Invoke(options);

            // A logger factory set by configure wins; only a missing one is filled from the
            // container, and it stays null if none is registered.
            options.LoggerFactory ??= provider.GetService<Microsoft.Extensions.Logging.ILoggerFactory>();

            return new ComputerAgent(options);
        });

        return services;
    }

    /// <summary>
    /// Registers <see cref="AndroidAgent"/> with default constructor options.
    /// </summary>
    /// <param name="services">The service collection to register into.</param>
    /// <param name="configure">Optional callback to configure <see cref="AndroidAgentOptions"/>.</param>
    /// <returns>The same <see cref="IServiceCollection"/> for chaining.</returns>
    public static IServiceCollection AddBridaVanAndroidAgent(
        this IServiceCollection services,
        Action<AndroidAgentOptions>? configure = null)
    {
        // TryAdd keeps the first AndroidAgent registration; later calls, including their configure
        // callbacks, are ignored.
        services.TryAddSingleton(provider =>
        {
            var options = new AndroidAgentOptions();
            configure?.Invoke(options);

            // Only fills LoggerFactory when configure left it null; a container without logging
            // leaves it null.
            options.LoggerFactory ??= provider.GetService<Microsoft.Extensions.Logging.ILoggerFactory>();

            return new AndroidAgent(options);
        });

        return services;
    }

    /// <summary>
    /// Registers <see cref="WebAgent"/> with default constructor options (Playwright-backed).
    /// </summary>
    /// <param name="services">The service collection to register into.</param>
    /// <param name="configure">Optional callback to configure <see cref="WebAgentOptions"/>.</param>
    /// <returns>The same <see cref="IServiceCollection"/> for chaining.</returns>
    public static IServiceCollection AddBridaVanWebAgent(
        this IServiceCollection services,
        Action<WebAgentOptions>? configure = null)
    {
        // TryAdd keeps the first WebAgent registration; the agent, with its browser, is created
        // lazily on first resolution.
        services.TryAddSingleton(provider =>
        {
            var options = new WebAgentOptions();
            configure?.Invoke(options);

            // Only fills LoggerFactory when configure left it null, keeping an explicit choice.
            options.LoggerFactory ??= provider.GetService<Microsoft.Extensions.Logging.ILoggerFactory>();

            return new WebAgent(options);
        });

        return services;
    }
}

namespace BridaVan.Cli;


/// <summary>How this process's own standard streams are wired, and where the process's own environment
/// variables are read from.</summary>
internal sealed record CliEnvironment(bool InputRedirected, bool OutputRedirected, Func<string, string?> Variable, bool ErrorRedirected = false)
{
    /// <summary>The process's own standard streams as they are wired now, and its own environment.</summary>
    public static CliEnvironment Current { get; } = new(
        Console.IsInputRedirected,
        Console.IsOutputRedirected,
        Environment.GetEnvironmentVariable,
        Console.IsErrorRedirected);
}

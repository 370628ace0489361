using System.Reflection;

namespace BridaVan.Shared;

/// <summary>The versions BridaVan reports: the app's (the program that runs) and an SDK assembly's.</summary>
public static class VersionInfo
{
    /// <summary>The running program's product version, <c>unknown</c> when it carries none.</summary>
    public static string App() => Of(Assembly.GetEntryAssembly() ?? typeof(VersionInfo).Assembly);

    /// <summary>The product version of the assembly a model provider (or other SDK part) comes from.</summary>
    public static string Sdk(Assembly assembly) => Of(assembly);

    /// <summary>The informational version without its build metadata (<c>1.4.0-beta+abc</c> gives <c>1.4.0-beta</c>), else the assembly version.</summary>
    private static string Of(Assembly assembly)
    {
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(version))
        {
            var plus = version.IndexOf('+', StringComparison.Ordinal);
            return plus >= 0 ? version[..plus] : version;
        }

        return assembly.GetName().Version?.ToString() ?? "unknown";
    }
}

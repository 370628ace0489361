using System.CodeDom.Compiler;
using System.Text.RegularExpressions;

namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// Stable logical names for tool registries and hosts.
/// </summary>
internal static partial class ToolNaming
{
    /// <summary>
    /// Maximum length of a tool name (Anthropic requires 1-64 characters).
    /// </summary>
    private const int MaxToolNameLength = 64;

    /// <summary>
    /// Suffixes the base name with a GUID so that sequential tool batches on the same agent
    /// don't collide in the host's tool registry, then truncates to <see cref="MaxToolNameLength"/>.
    /// </summary>
    public static string Unique(string baseName)
    {
        // Characters a tool name may not contain are replaced.
        var sanitized = InvalidNameChars().Replace($"{baseName}_{Guid.NewGuid()}", "_");
        return sanitized.Length > MaxToolNameLength ? sanitized[..MaxToolNameLength] : sanitized;
    }

    [GeneratedRegex(@"[^a-zA-Z0-9_-]")]
    private static partial Regex InvalidNameChars();
}

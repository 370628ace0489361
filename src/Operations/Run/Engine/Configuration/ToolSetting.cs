using System.Collections.Generic;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// One tool or built-in capability: whether it may run, and its per-tool config.
/// A built-in capability takes <c>.On</c>/<c>.Off</c> with no config.
/// </summary>
public sealed record ToolSetting(bool Enabled, IReadOnlyDictionary<string, string> Config)
{
    /// <summary>
    /// There is one shared instance each. Records compare Config by reference, so a setting built
    /// with another empty dictionary is not equal to On or Off.
    /// </summary>
    public static ToolSetting On { get; } = new(true, new Dictionary<string, string>());
    public static ToolSetting Off { get; } = new(false, new Dictionary<string, string>());
}

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// How a run was triggered.
/// </summary>
public enum RunSource
{
    /// <summary>Started by hand.</summary>
    Manual,

    /// <summary>From the scheduler.</summary>
    Scheduled,

    /// <summary>Triggered by an inbound Telegram chat message.</summary>
    Telegram,

    /// <summary>Triggered by an inbound email.</summary>
    Email,

    /// <summary>A command-line invocation.</summary>
    Cli,

    /// <summary>Triggered by a watched file change.</summary>
    FileWatch,

    /// <summary>From the MCP server.</summary>
    Mcp,
    Unknown,
}

#nullable enable

using System;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// A configured extension - the default tools, the store tools, the custom
/// tools, or the MCP servers - was selected but could not be gathered. It names
/// what came up short, with what the load said; nothing else.
/// </summary>
/// <remarks>
/// The message is the load's own. Match on the type, not the text: an MCP
/// server's message belongs to the server, and it can say anything.
/// </remarks>
public sealed class ExtendingLoadException : SurfaceBuildException
{
    /// <param name="what">
    /// <c>"the default tools"</c>, <c>"the store tools"</c>, <c>"the custom
    /// tools"</c>, <c>"the MCP servers"</c>, or <c>"MCP server '&lt;name&gt;'"</c>.
    /// </param>
    /// <param name="innerException">What the load reported.</param>
    public ExtendingLoadException(string what, Exception innerException)
        : base(innerException.Message, innerException)
    {
        // What is kept as given; the message comes from the inner exception alone, so it never
        // names the step and What is the only place that does.
        What = what;
    }

    /// <summary>
    /// Gets what was being gathered - <c>"the default tools"</c>,
    /// <c>"the store tools"</c>, <c>"the custom tools"</c>, <c>"the MCP servers"</c>,
    /// or <c>"MCP server '&lt;name&gt;'"</c>.
    /// </summary>
    public string What { get; }
}

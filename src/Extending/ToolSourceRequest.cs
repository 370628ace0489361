using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.CustomTools;

namespace BridaVan.Extending;

/// <summary>
/// One load of an <see cref="IToolSource"/>: the project, what the run lends its tools, the targets to build tools for
/// (one list of tools comes back per target, by index), where to leave notices, and where to report stages.
/// </summary>
public sealed record ToolSourceRequest(
    ExtendingContext Project,
    RunCapabilities Capabilities,
    IReadOnlyList<ScriptDeviceContext> Targets,
    ExtendingNotices Notices,
    ILoadStages Stages);

using System.Text.Json.Nodes;
using BridaVan.Imaging;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Tools;

namespace BridaVan.Surface;

/// <summary>
/// Exposes only the active target's tools, each wrapped in a RoutedTool that looks up the active
/// target again at call time, so a wrapper made before a switch acts on the target active when it
/// is called.
/// </summary>
public sealed class SwitchTargetSurface : BaseSurface
{
    public const string ListTargetsToolName = "list_targets";
    public const string SwitchTargetToolName = "switch_target";
    
    /// <summary>
    /// Guarded by _gate together with _routedFrom and _activeTools; _active is null only when the
    /// surface has no targets.
    /// </summary>
    private ITarget? _active;
    /// <summary>
    /// The target _activeTools were built from; null forces a rebuild on the next AgentTools call.
    /// </summary>
    private ITarget? _routedFrom;
    private readonly Lock _gate = new();
    private IReadOnlyList<Tool> _activeTools = [];

    public SwitchTargetSurface(IReadOnlyList<ITarget> targets) : base(targets)
    {
        _active = targets.Count > 0 ? targets[0] : null;
        Description = string.Join(", ", targets.Select(target => target.Name));
    }
    
    public ITarget? Active
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _active;
        }
    }

    protected override IReadOnlyList<Tool> AgentTools()
    {
        using var _ = _gate.EnterScope();
        // Before binding, or with no targets, the agent gets no tools at all.
        if (_active is null || !IsBound) return [];
        // Rebuild when the active target changed or its tool names no longer match the routed
        // ones, so a target whose tools changed gets new wrappers; otherwise the same RoutedTool
        // instances are returned.
        if (!ReferenceEquals(_active, _routedFrom) || !SameNames(ToolsOf(_active), _activeTools))
        {
            _activeTools = Routed(_active);
            _routedFrom = _active;
        }

        // With one target or none, switching has no use, so the list and switch tools are left
        // out.
        return 
            Targets.Count <= 1 ? _activeTools :
            [.._activeTools, new ListTargetsTool(this), new SwitchTargetTool(this)];
    }

    private List<Tool> Routed(ITarget target) => [.. ToolsOf(target).Select(template => new RoutedTool(template, this))];

    private static bool SameNames(IReadOnlyList<Tool> one, IReadOnlyList<Tool> other) => one
        .Select(tool => tool.Name)
        .SequenceEqual(other.Select(tool => tool.Name), StringComparer.Ordinal);

    public override async Task BindAsync(ModelVision vision, CancellationToken cancellationToken = default)
    {
        await base.BindAsync(vision, cancellationToken).ConfigureAwait(false);
        
        // A target that is connected but offers no tools is useless to the agent, so none of that kind starts a run.
        var toolless = Targets.FirstOrDefault(target => target.State == TargetState.Ready && target.BuildTools().Count == 0);
        if (toolless is not null)
        {
            throw new SurfaceException(
                $"The target '{toolless.Name}' is connected but offers no tools, so the agent cannot act on it. " +
                "Connect it again, then start the run again.");
        }
        
        // The agent knows the targets by their names. Two that share one make such a list useless.
        var sharedName = Targets.GroupBy(target => target.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Skip(1).Any());
        if (sharedName is not null)
        {
            throw new SurfaceException(
                $"{sharedName.Count()} targets are named '{sharedName.Key}'. Give each target its own name, " +
                "then start the run again.");
        }

        using var _ = _gate.EnterScope();
        
        // Build the routed tools again, because the targets' tools may be new.
        _routedFrom = null;
    }

    /// <summary>
    /// Make the target with the given name active.
    /// </summary>
    /// <returns>Whether a target with that name exists.</returns>
    public bool SwitchTo(string name)
    {
        // Names match case-insensitively, the same rule BindAsync uses to reject duplicates, so at
        // most one target matches.
        var to = Targets.FirstOrDefault(target => string.Equals(target.Name, name, StringComparison.OrdinalIgnoreCase));
        if (to is null) return false;
        ITarget from;
        using (_gate.EnterScope())
        {
            // Switching to the active target raises no notification.
            if (ReferenceEquals(to, _active)) return true;
            // Not null here: a match in Targets means there is at least one target, and the
            // constructor set _active to the first.
            from = _active!;
            _active = to;
        }

        // Raised outside the lock, so a hook that reads Active or switches again does not run
        // while _gate is held.
        Raise(sink => (sink as ITargetSwitchHooks)?.OnTargetSwitched(from, to));
        return true;
    }

    /// <summary>
    /// Returns the active target and its tool of that name, or an error text for the agent; the
    /// target is null only when none is active or it is not Ready.
    /// </summary>
    private (ITarget?, Tool?, string?) Resolve(string toolName)
    {
        var active = Active;
        if (active is null) return (null, null, $"The tool '{toolName}' has no target to act on.");
        if (active.State != TargetState.Ready) return (null, null, 
            $"The connection to the target '{active.Name}' could not be established: it is not connected any more. " +
            "Connect the device again, then start the run again.");
        // Looked up on every call, so a target whose tools were rebuilt is served by its current
        // instance.
        var tool = ToolsOf(active).FirstOrDefault(candidate => candidate.Name == toolName);
        if (tool is not null) return (active, tool, null);
        
        // The agent may call a tool of another target after a switch.
        var otherTarget = Targets.FirstOrDefault(other => !ReferenceEquals(other, active) && 
                                                           ToolsOf(other).Any(candidate => candidate.Name == toolName));
        return otherTarget is not null ? (active, null,
                $"'{toolName}' is a tool of the target '{otherTarget.Name}', and the active target is '{active.Name}'. " +
                $"The tools of '{active.Name}' are: {string.Join(", ", ToolsOf(active).Select(candidate => candidate.Name))}. " +
                $"Call one of them, or switch to '{otherTarget.Name}' first.") : (active, null,
                $"The connection to the target '{active.Name}' could not be established: it offers no tool '{toolName}' now. " +
                "Connect the device again, then start the run again.");
    }

    private void ReportScreenshots(ITarget target, ToolResult result)
    {
        // Decoding is skipped when no sink listens.
        if (Sinks().Count == 0) return;
        foreach (var source in result.Content.OfType<ImageBlock>().Select(block => block.Source).OfType<Base64ImageSource>())
        {
            ImageData image;
            try { image = ImageData.FromBase64(source.Data); }
            catch (Exception exception) when (exception is ArgumentException or FormatException) { continue; }
            Raise(sink => sink.OnScreenshot(target, image));
        }
    }

    // The surface's own two tools, listed after the active target's tools.
    
    private sealed class ListTargetsTool(SwitchTargetSurface surface) : 
        Tool(name: ListTargetsToolName,
            description: "List the targets you can act on, such as computers, browsers and phones, with the kind of " +
                         "each. One of them is active: every other tool acts on it. Use `switch_target` to make " +
                         "another one active.")
    {
        public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
        {
            var active = surface.Active;
            var lines = surface.Targets.Select(target => 
                $"- {target.Name} ({target.Class}, {target.State.ToString().ToLowerInvariant()})" + 
                (ReferenceEquals(target, active) ? " [active]" : ""));
            return ValueTask.FromResult(ToolResult.FromText(string.Join("\n", lines)));
        }
    }

    private sealed class SwitchTargetTool(SwitchTargetSurface surface) : 
        Tool(name: SwitchTargetToolName,
            description: "Make a target active: your other tools, like to take a screenshot or to enter text, act " +
                         "on it from then on. Call `list_targets` to see the names.")
    {
        const string NameArgument = "name";

        public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
        {
            var name = (string?)input[NameArgument];
            // An empty or missing name falls through to the error listing every target name.
            if (name is { Length: > 0 } && surface.SwitchTo(name)) return ValueTask.FromResult(ToolResult.FromText(SwitchedTo(surface)));
            var available = string.Join(", ", surface.Targets.Select(target => $"'{target.Name}'"));
            return ValueTask.FromResult(ToolResult.Error($"No target is named '{name}'. The targets are: {available}."));
        }

        private static string SwitchedTo(SwitchTargetSurface surface)
        {
            // Only reached after SwitchTo returned true, which needs at least one target, so
            // Active is not null.
            var active = surface.Active!;
            return $"The active target is now '{active.Name}' ({active.Class}). From your next step on, its tools are: " +
                   $"{string.Join(", ", surface.ToolsOf(active).Select(tool => tool.Name))}.";
        }
    }

    // Every tool of the active target, behind one of its own names, that reports the screenshots of the target you act on.
    private sealed class RoutedTool : 
        Tool
    {
        private readonly SwitchTargetSurface _surface;

        /// <summary>
        /// The schema is cloned so the wrapper never shares the template's mutable JsonObject.
        /// </summary>
        public RoutedTool(Tool template, SwitchTargetSurface surface) : base(template.Name, template.Description, (JsonObject)template.InputSchema.DeepClone())
        {
            _surface = surface;
            IsCacheable = template.IsCacheable;
            CallTimeout = template.CallTimeout;
        }

        public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
        {
            // Resolved per call rather than bound to the template, so the call goes to whatever
            // target is active now.
            var (target, tool, problem) = _surface.Resolve(Name);
            if (target is null || tool is null) return ToolResult.Error(problem ?? $"The tool '{Name}' is not available now.");

            var result = await tool.InvokeAsync(input, cancellationToken).ConfigureAwait(false);
            // Screenshots are reported against the target that ran the tool, taken before the
            // call, even if a switch happens meanwhile.
            _surface.ReportScreenshots(target, result);
            return result;
        }
    }
}

using BridaVan.Extending;
using BridaVan.Operations.Run.Engine.CustomTools;
using BridaVan.Operations.Run.Engine.Integrations;
using BridaVan.Operations.Run.Engine.Integrations.Email;
using BridaVan.Operations.Run.Engine.Mcp;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Operations.Run.Engine.Tools.Default;
using BridaVan.Operations.Run.Engine.Totp;
using BridaVan.Surface;
using BridaVan.Tools;
using System.Diagnostics;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// What a run loads into its surface before the agent starts: the built-in tools against each target, the
/// project's hand-written store tools, the project's own custom tools, and the MCP tools.
/// </summary>
public sealed class ExtendingService
{
    private readonly IToolSource _defaults;
    private readonly IToolSource _store;
    private readonly IToolSource _custom;
    private readonly IToolSource _mcp;

    /// <param name="defaults">The built-in tools against each target.</param>
    /// <param name="store">The project's hand-written tools.</param>
    /// <param name="custom">The project's own compiled tools.</param>
    /// <param name="mcp">The project's MCP clients.</param>
    public ExtendingService(DefaultToolsSource defaults, StoreToolsSource store, CustomToolsSource custom, McpToolsSource mcp)
        : this((IToolSource)defaults, (IToolSource)store, (IToolSource)custom, (IToolSource)mcp)
    {
    }

    internal ExtendingService(IToolSource defaults, IToolSource store, IToolSource custom, IToolSource mcp)
    {
        _defaults = defaults;
        _store = store;
        _custom = custom;
        _mcp = mcp;
    }

    /// <summary>The built-in tools against each target.</summary>
    public Task AddDefaultToolsAsync(BaseSurface surface, RunnerContext project, IRunHooks hooks, CancellationToken cancellationToken = default)
        => AddAsync(_defaults, surface, project, hooks, cancellationToken);

    /// <summary>The project's hand-written tools.</summary>
    public Task AddStoreToolsAsync(BaseSurface surface, RunnerContext project, IRunHooks hooks, CancellationToken cancellationToken = default)
        => AddAsync(_store, surface, project, hooks, cancellationToken);

    /// <summary>The project's own tools, compiled.</summary>
    public Task AddCustomToolsAsync(BaseSurface surface, RunnerContext project, IRunHooks hooks, CancellationToken cancellationToken = default)
        => AddAsync(_custom, surface, project, hooks, cancellationToken);

    /// <summary>The MCP clients; whatever they own stays with the surface for the run.</summary>
    public Task AddMcpClientsAsync(BaseSurface surface, RunnerContext project, IRunHooks hooks, CancellationToken cancellationToken = default)
        => AddAsync(_mcp, surface, project, hooks, cancellationToken);

    /// <summary>
    /// The run's secrets, first and in order, ahead of the secrets the surface already carries.
    /// </summary>
    public static void AddSecrets(BaseSurface surface, IReadOnlyList<Secret> runSecrets)
        => surface.Secrets = [.. runSecrets, .. surface.Secrets];

    private static async Task AddAsync(IToolSource source, BaseSurface surface, RunnerContext project, IRunHooks hooks, CancellationToken cancellationToken)
    {
        IReadOnlyList<ITarget> surfaceTargets = surface.Targets;
        // A surface with no targets still loads once, against a null target, so its tools attach
        // to the surface as a whole.
        IReadOnlyList<ScriptDeviceContext> targets = surfaceTargets.Count != 0
            ? [.. surfaceTargets.Select(target => ScriptDeviceContext.For(surface, target))]
            : [ScriptDeviceContext.For(surface, null)];
        LoadedTools loaded = await LoadAsync(source, RequestFor(project, targets, hooks), hooks, cancellationToken).ConfigureAwait(false);
        // Whatever the source owns is handed to the surface before any tools are added, so the
        // surface keeps it alive for the run.
        if (loaded.Owned is { } owned) {
            surface.Own(owned);
        }

        // Per-target lists line up by index with the surface's targets; with no targets, each list
        // is added without a target.
        for (int index = 0; index < loaded.PerTarget.Count; index++) {
            surface.AddTools(loaded.PerTarget[index], surfaceTargets.Count is 0 ? null : surfaceTargets[index]);
        }

        // Tools meant for every target are added once, after the per-target ones.
        surface.AddTools(loaded.ForEveryTarget);
    }

    /// <summary>
    /// Every tool source, loaded together against one set of targets. The tools come back per target, in the
    /// order the sources do.
    /// </summary>
    internal async Task<IReadOnlyList<IReadOnlyList<Tool>>> BuildAsync(RunnerContext context, IRunHooks hooks, IReadOnlyList<ScriptDeviceContext> targets, CancellationToken cancellationToken = default)
    {
        // One empty list per target, filled in source order; a source that returns fewer
        // per-target lists than targets leaves the rest short.
        List<List<Tool>> tools = targets.Select(_ => new List<Tool>()).ToList();
        // Sources load one after another, so each target's tools come back built-in first, then
        // store, custom and MCP.
        foreach (IToolSource source in new[] { _defaults, _store, _custom, _mcp }) {
            LoadedTools loaded = await LoadAsync(source, RequestFor(context, targets, hooks), hooks, cancellationToken).ConfigureAwait(false);
            for (int index = 0; index < loaded.PerTarget.Count; index++) {
                tools[index].AddRange(loaded.PerTarget[index]);
            }
        }

        // Only per-target tools come back here; a source's tools for every target and anything it
        // owns are not collected.
        return tools.Select(group => (IReadOnlyList<Tool>)group).ToArray();
    }

    /// <summary>
    /// Each load gets a fresh notice list, so notices from one source are never raised again for
    /// the next.
    /// </summary>
    private static ToolSourceRequest RequestFor(RunnerContext context, IReadOnlyList<ScriptDeviceContext> targets, IRunHooks hooks)
        => new(Project(context), Capabilities(context), targets, new ExtendingNotices(), new Stages(hooks));

    /// <summary>Loads one source inside its stage bracket, raising the notices it left whether or not it succeeded.</summary>
    private static async Task<LoadedTools> LoadAsync(IToolSource source, ToolSourceRequest request, IRunHooks hooks, CancellationToken cancellationToken)
    {
        // A source with no stage name loads without an outer bracket, though it may still raise
        // its own stages through the request.
        string? stage = source.StageName(request.Project);
        if (stage is not null) {
            hooks.OnStageStart(RunStage.Attach, stage);
        }

        long since = Stopwatch.GetTimestamp();
        bool succeeded = false;
        try {
            LoadedTools loaded = await source.LoadAsync(request, cancellationToken).ConfigureAwait(false);
            // Set only after the load returns, so the stage end reports failure on any exception.
            succeeded = true;
            return loaded;
        } finally {
            Raise(hooks, request.Notices);
            if (stage is not null) {
                hooks.OnStageEnd(RunStage.Attach, stage, Stopwatch.GetElapsedTime(since), succeeded);
            }
        }
    }

    private static void Raise(IRunHooks hooks, ExtendingNotices notices)
    {
        foreach (ExtendingNotice notice in notices.Items) {
            if (notice.IsError) {
                hooks.OnError(notice.Text);
            } else {
                hooks.OnNotice(notice.Text);
            }
        }
    }

    /// <summary>What a tool source needs to know about the run it extends.</summary>
    private static ExtendingContext Project(RunnerContext context)
        => new() { ProjectRoot = context.ProjectRoot, AgentWorkspace = context.AgentWorkspace, NugetTimeoutMs = context.CustomTools.NugetTimeoutMs };

    /// <summary>What an extending tool may call on: the run's secrets, login codes and mail, and its agent workspace.</summary>
    private static RunCapabilities Capabilities(RunnerContext context)
        => new()
        {
            Secrets = context.Secrets,
            AuthenticatorCodes = new AuthenticatorCodes(context.Authenticators),
            Email = EmailIntegrations.ForRun(ConnectedIntegrations(context.ProjectRoot), context.Secrets),
            RunWorkspace = context.AgentWorkspace
        };

    /// <summary>The integrations worth handing a run: the enabled ones.</summary>
    private static IntegrationsContext ConnectedIntegrations(string projectRoot)
    {
        // Disabled integrations are dropped here, so the run's mail capability never sees them.
        List<Configuration.Integration> enabled = [.. Configuration.IntegrationsConfig.Load(projectRoot).Integrations.Where(i => i.Enabled)];
        return new(enabled);
    }

    /// <summary>Attach's stage brackets, raised by the tool source while it loads.</summary>
    private sealed class Stages(IRunHooks hooks) : ILoadStages
    {
        public void Start(string subject) => hooks.OnStageStart(RunStage.Attach, subject);

        public void End(string subject, TimeSpan took, bool succeeded) => hooks.OnStageEnd(RunStage.Attach, subject, took, succeeded);
    }
}

using BridaVan.Surface;
using BridaVan.Tools;
using BridaVan.Tools.Drivers.Base;
using System.Text.Json.Nodes;

namespace BridaVan.Devices.Drivers;

/// <summary>
/// A capability bound to its target's screen. Its tool is built for the screen in
/// view and rebuilt when the screen changes.
/// </summary>
internal abstract class ScreenCapability<TScreen>(string name, string description, JsonObject? inputSchema = null)
    : Capability(name)
    where TScreen : class
{
    private readonly string _description = description;
    private readonly JsonObject? _inputSchema = inputSchema;
    private readonly Lock _gate = new();
    private TScreen? _builtFor;
    private Tool? _tool;

    protected bool IsCacheable { get; init; }

    protected TimeSpan? CallTimeout { get; init; }

    public override IReadOnlyList<Tool> Build(ITarget target)
    {
        // No screen means no tools. The cached tool stays for when the same screen returns.
        if (target is not IScreenTarget<TScreen> { Screen: { } screen })
        {
            return Array.Empty<Tool>();
        }

        lock (_gate)
        {
            // Compared by reference: when the target rebuilds its screen, a new tool is bound to
            // the new instance.
            if (!ReferenceEquals(screen, _builtFor) || _tool is null)
            {
                _tool = new CapabilityTool(this, screen);
                _builtFor = screen;
            }

            return [_tool];
        }
    }

    protected abstract ValueTask<ToolResult> InvokeAsync(
        TScreen screen,
        JsonObject input,
        CancellationToken cancellationToken);

    private sealed class CapabilityTool : Tool
    {
        private readonly ScreenCapability<TScreen> _capability;
        private readonly TScreen _screen;

        public CapabilityTool(ScreenCapability<TScreen> capability, TScreen screen)
            : base(
                name: capability.Name,
                description: capability._description,
                inputSchema: (JsonObject?)capability._inputSchema?.DeepClone())
        {
            _capability = capability;
            _screen = screen;
            // Copied when the tool is built. Later changes to the capability don't reach tools
            // built earlier.
            IsCacheable = capability.IsCacheable;
            CallTimeout = capability.CallTimeout;
        }

        public override ValueTask<ToolResult> InvokeAsync(
            JsonObject input,
            CancellationToken cancellationToken = default) =>
            _capability.InvokeAsync(_screen, input, cancellationToken);
    }
}

/// <summary>
/// A capability backed by no screen at all, bound the same way once its target has
/// one. For the few whose tool carries its own driver rather than borrowing the
/// screen's.
/// </summary>
internal sealed class ScreenlessCapability<TScreen>(string name, Func<Tool> build)
    : Capability(name)
    where TScreen : class
{
    private readonly Func<Tool> _build = build;
    private readonly Lock _gate = new();
    private TScreen? _builtFor;
    private Tool? _tool;

    public override IReadOnlyList<Tool> Build(ITarget target)
    {
        if (target is not IScreenTarget<TScreen> { Screen: { } screen })
        {
            return Array.Empty<Tool>();
        }

        lock (_gate)
        {
            if (!ReferenceEquals(screen, _builtFor) || _tool is null)
            {
                // Runs under the lock, at most once per screen instance.
                _tool = _build();
                _builtFor = screen;
            }

            return [_tool];
        }
    }
}

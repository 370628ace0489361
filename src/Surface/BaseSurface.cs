using BridaVan.Internal;
using BridaVan.Models;
using BridaVan.Tools;

namespace BridaVan.Surface;

/// <summary>
/// Base of a surface: a set of targets and the tools that act on them, whose changes
/// are announced to the registered hooks.
/// </summary>
public abstract class BaseSurface : ISurface, IAsyncDisposable
{
	/// <inheritdoc/>
	public string Description { get; init; } = "";

	/// <summary>
	/// Access to secrets the agent does not know by heart; empty when there are none.
	/// </summary>
	public IReadOnlyList<Secret> Secrets { get; set; } = [];

	/// <inheritdoc/>
	public IReadOnlyList<ITarget> Targets { get; }

	/// <summary>
	/// Creates a surface over the given targets. A subclass also supplies the surface's
	/// own tools through <see cref="AgentTools"/>.
	/// </summary>
	protected BaseSurface(IReadOnlyList<ITarget> targets)
	{
		// Each subscription made here is removed in CloseAsync.
		Targets = targets;
		// The targets' notices arrive here, from the notifying thread. Whether they
		// are reported at all is decided in OnTargetChanged.
		foreach (var target in targets)
		{
			target.Changed += OnTargetChanged;
		}
	}

	/// <summary>
	/// Guards the hooks, added tools, owned objects and closed flag; delivery has its own gate.
	/// </summary>
	private readonly Lock _gate = new();
	private readonly List<ISurfaceHooks> _hooks = [];
	private readonly List<(Tool Tool, ITarget? Target)> _added = [];
	private readonly List<IAsyncDisposable> _owned = [];
	// The last state of each target reported to the hooks, guarded by the delivery gate.
	private readonly Dictionary<ITarget, TargetState> _heard = new(ReferenceEqualityComparer.Instance);
	// A single reporter per surface.
	private readonly Lock _deliveryGate = new();
	// Whether the surface has been bound and its targets announced.
	private bool _bound;
	// True only while BindAsync announces the targets, so their own notices are not
	// reported on top of the announcement.
	private bool _reporting;
	// Set once closed; a second close must not dispose twice.
	private bool _closed;

	/// <inheritdoc/>
	/// <remarks>
	/// Binds every target to the model, then announces the bound surface once: each
	/// target added and, if it is already ready, its readiness. A target's state changes
	/// are reported only after its announcement; one that moved while the targets were
	/// being announced is reported afterwards.
	/// The base reports nothing for its own <see cref="AgentTools"/>; a subclass that
	/// has anything to say about them announces it itself.
	/// </remarks>
	public virtual async Task BindAsync(ModelVision vision, CancellationToken cancellationToken = default)
	{
		// Checked only before binding starts; the token is passed on to each target.
		cancellationToken.ThrowIfCancellationRequested();
		foreach (var target in Targets)
		{
			// Targets are bound in order on every call. A throw leaves the surface unannounced, so
			// a later call binds every target again.
			await target.BindAsync(vision, cancellationToken).ConfigureAwait(false);
		}
		// OnTargetChanged waits on this gate, so no target notice is reported while the
		// announcement runs on another thread.
		using var _ = _deliveryGate.EnterScope();
		// Checked under the gate, so concurrent calls announce once even though each binds the
		// targets.
		if (_bound)
		{
			// A second announcement would report its targets twice over.
			return;
		}
		_bound = true;
		// The state of each target as it is announced.
		var heard = Targets.Select(target => (Target: target, State: target.State)).ToList();
		foreach (var (target, state) in heard)
		{
			// Recorded before raising, so later changes are compared with the announced state.
			_heard[target] = state;
		}
		// The gate is reentrant: a sink that changes a target on this thread reaches
		// ReportStateChange, which ignores it while this is set.
		_reporting = true;
		try
		{
			// Each target's addition, followed by its readiness at binding.
			foreach (var (target, state) in heard)
			{
				Raise(sink => sink.OnTargetAdded(target));
				// Only readiness gets a follow-up; a target lost or removed at binding is
				// announced just as added.
				if (state is TargetState.Ready)
				{
					Raise(sink => sink.OnTargetReady(target));
				}
			}
		}
		finally
		{
			_reporting = false;
		}
		// A target may have moved since its state was read.
		foreach (var target in Targets)
		{
			// Catches changes made between the read above and now, including those ignored during
			// the announcement.
			ReportStateChange(target);
		}
	}

	/// <summary>The surface's own tools.</summary>
	protected abstract IReadOnlyList<Tool> AgentTools();

	/// <summary>Adds tools at runtime, to the surface itself or to the given target.</summary>
	public void AddTools(IEnumerable<Tool> tools, ITarget? target = null)
	{
		using var _ = _gate.EnterScope();
		// Duplicates are kept. The sequence is enumerated under the lock.
		_added.AddRange(tools.Select(tool => (tool, target)));
	}

	/// <summary>The tools added at runtime for the given target, or for the surface itself when <c>null</c>.</summary>
	public IReadOnlyList<Tool> AddedTools(ITarget? target)
	{
		using var _ = _gate.EnterScope();
		List<Tool> tools = [];
		// Interface == compares references; a null target selects the surface's own tools.
		tools.AddRange(_added
			.Where(added => added.Target == target)
			.Select(added => added.Tool));
		return [.. tools];
	}

	/// <inheritdoc/>
	public IReadOnlyList<Tool> Tools
	{
		get
		{
			// Built tools are asked for on every read, outside the lock.
			var builtIn = AgentTools();
			var added = AddedTools(null);
			return [.. builtIn, .. added];
		}
	}

	/// <summary>Whether the surface has been bound and its targets announced.</summary>
	protected bool IsBound => Volatile.Read(ref _bound);

	/// <summary>The tools of a given target: those it builds itself, then those given at runtime.</summary>
	public IReadOnlyList<Tool> ToolsOf(ITarget target)
	{
		// Built again on every call, before the runtime additions.
		var builtIn = target.BuildTools();
		var added = AddedTools(target);
		return [.. builtIn, .. added];
	}

	/// <summary>A snapshot of the registered sinks, taken under the lock.</summary>
	protected IReadOnlyList<ISurfaceHooks> Sinks()
	{
		using var _ = _gate.EnterScope();
		// A copy lets a sink add or remove hooks during delivery, and keeps the lock released
		// while sinks run.
		return [.. _hooks];
	}

	/// <summary>
	/// Delivers one event to each registered sink, swallowing what a misbehaving
	/// sink throws.
	/// </summary>
	protected void Raise(Action<ISurfaceHooks> raise)
	{
		foreach (var sink in Sinks())
		{
			try
			{
				raise(sink);
			}
			catch (Exception exception) when (Boundary.Tolerates(exception) || exception is OperationCanceledException)
			{
				// One sink failing must not keep the next from hearing the same event.
			}
		}
	}

	/// <inheritdoc/>
	public IDisposable AddHooks(ISurfaceHooks hooks)
	{
		using var _ = _gate.EnterScope();
		// The same hooks may be added twice and then hear each event twice.
		_hooks.Add(hooks);
		return new HookRegistration(this, hooks);
	}

	/// <inheritdoc/>
	public void RemoveHooks(ISurfaceHooks hooks)
	{
		using var _ = _gate.EnterScope();
		// Removes the first matching entry only; a missing entry is ignored.
		_hooks.Remove(hooks);
	}

	private sealed class HookRegistration(BaseSurface surface, ISurfaceHooks hooks) : IDisposable
	{
		public void Dispose() => surface.RemoveHooks(hooks);
	}

	/// <summary>
	/// Closes the surface exactly once: stops listening to the targets and releases every
	/// object the surface owns, in the reverse of the order they were taken.
	/// </summary>
	/// <exception cref="SurfaceException">
	/// One or more of the surface's objects could not be released.
	/// </exception>
	public async Task CloseAsync()
	{
		IAsyncDisposable[] owned;
		using (_gate.EnterScope())
		{
			// A second call returns at once, even while the first is still releasing objects.
			if (_closed)
			{
				return;
			}
			_closed = true;
			// Taken and cleared under the lock; disposal itself runs outside it.
			owned = [.. _owned];
			_owned.Clear();
		}
		// No notice out of a closing surface.
		foreach (var target in Targets)
		{
			target.Changed -= OnTargetChanged;
		}
		// A failure does not stop the remaining objects from being released.
		Exception? first = null;
		// Last attached, first closed.
		for (var index = owned.Length - 1; index >= 0; index--)
		{
			try
			{
				await owned[index].DisposeAsync().ConfigureAwait(false);
			}
			catch (Exception exception) when (Boundary.Tolerates(exception))
			{
				first ??= exception;
			}
		}
		if (first is not null)
		{
			// Only the first failure is wrapped; later ones are not reported.
			throw new SurfaceException("The surface did not close cleanly: " + first.Message, first);
		}
	}

	/// <summary>Takes ownership of an object the surface must release when it ends.</summary>
	public void Own(IAsyncDisposable owned)
	{
		using var _ = _gate.EnterScope();
		_owned.Add(owned);
	}

	/// <summary>
	/// Closes the surface. The IAsyncDisposable partner of <see cref="CloseAsync"/>, so
	/// the surface composes with standard disposal like any other resource holder.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		await CloseAsync().ConfigureAwait(false);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Delivers a target's notice if the announcements are out: the surface holds them
	/// back while it binds, the one edge that would otherwise overtake
	/// <c>OnTargetAdded</c>.
	/// </summary>
	private void OnTargetChanged(ITarget target)
	{
		try
		{
			// Serializes notices with each other and with the announcement in BindAsync.
			using var _ = _deliveryGate.EnterScope();
			ReportStateChange(target);
		}
		catch (Exception exception) when (Boundary.Tolerates(exception) || exception is OperationCanceledException)
		{
			// A target's notifier fires out of band with no one above it to hear the throw.
		}
	}

	/// <summary>
	/// Updates the bookkeeping and reports a target's state crossing an edge.
	/// </summary>
	/// <remarks>
	/// Ignores targets not yet announced, and any change while the announcement itself runs.
	/// </remarks>
	private void ReportStateChange(ITarget target)
	{
		// Only announced targets are in _heard, so a target never reported as added gets no state
		// events.
		if (!_bound || _reporting || !_heard.TryGetValue(target, out var announced))
		{
			return;
		}
		var now = target.State;
		// Notices for metadata changes leave the state equal and report nothing.
		if (now == announced)
		{
			return;
		}
		// Recorded even when no event follows, so returning to the previous state counts as a
		// change.
		_heard[target] = now;
		var change = ChangeTo(now, target);
		if (change is null)
		{
			return;
		}
		Raise(change);
	}

	/// <summary>
	/// States other than Ready, Lost and Removed produce no event.
	/// </summary>
	private static Action<ISurfaceHooks>? ChangeTo(TargetState now, ITarget target) =>
		now switch
		{
			TargetState.Ready => sink => sink.OnTargetReady(target),
			TargetState.Lost => sink => sink.OnTargetLost(target),
			TargetState.Removed => sink => sink.OnTargetRemoved(target),
			_ => null
		};
}

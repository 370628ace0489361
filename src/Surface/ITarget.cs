using BridaVan.Models;
using BridaVan.Tools;

namespace BridaVan.Surface;

/// <summary>
/// One thing an agent can act on, such as a window.
/// </summary>
public interface ITarget
{
	/// <summary>Unique per target within a surface, retained while the target is observed there.</summary>
	string Id { get; }

	string Name { get; }

	/// <summary>
	/// The target's kind, within the surface's namespace of kinds.
	/// </summary>
	string Class { get; }

	/// <summary>The target's app-specific prompting; <c>""</c> for none.</summary>
	string Description => "";

	/// <summary>
	/// The target's parent, or <c>null</c>.
	/// </summary>
	ITarget? Parent => null;

	/// <summary>
	/// BaseSurface compares this with the last state it reported and raises an event only on a
	/// difference.
	/// </summary>
	TargetState State { get; }

	/// <summary>
	/// Raised on each change of <see cref="State"/> or of the metadata an
	/// interface is expected to present.
	/// </summary>
	event Action<ITarget> Changed;

	/// <summary>How coordinates convert between the target's screenshots and its screen.</summary>
	ScreenProjection Projection { get; }

	/// <summary>The capabilities the target carries, from which its tools are built.</summary>
	IReadOnlyList<Capability> Capabilities { get; }

	/// <summary>The target expanded into the tools that act on it.</summary>
	IReadOnlyList<Tool> BuildTools()
	{
		// Tools come in capability order with no duplicates removed, and are rebuilt on every
		// call.
		List<Tool> tools = [];
		tools.AddRange(Capabilities.SelectMany(capability => capability.Build(this)));
		return [.. tools];
	}

	/// <summary>
	/// Binds the target to the model: anything that depends on the vision, such as the
	/// target's image scaling, happens here.
	/// </summary>
	Task BindAsync(ModelVision vision, CancellationToken cancellationToken = default);
}

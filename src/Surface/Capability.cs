using BridaVan.Tools;

namespace BridaVan.Surface;

/// <summary>What a target can do, building the tools that expose it.</summary>
public abstract class Capability
{
	/// <summary>The capability's name.</summary>
	public string Name { get; }

	protected Capability(string name)
	{
		// Throws ArgumentNullException for null and ArgumentException for empty or whitespace
		// names.
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		Name = name;
	}

	/// <summary>The tools over the given target.</summary>
	public abstract IReadOnlyList<Tool> Build(ITarget target);
}

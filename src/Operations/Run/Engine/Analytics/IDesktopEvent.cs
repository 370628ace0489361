namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>
/// One analytics event: the wire name plus whatever flat attributes the event
/// carries. Attribute values are plain .NET values — strings, numbers, booleans, enums, and nulls
/// (a null attribute is sent as JSON null). Events with attributes are <c>sealed record</c>s
/// holding the schema in <c>docs/events/timeline.yml</c>; <c>System.ComponentModel.DataAnnotations</c>
/// attributes on the record parameters (<c>[Required]</c>, <c>[Range]</c>) declare that schema
/// in the type.
/// </summary>
public interface IDesktopEvent {
	/// <summary>
	/// The wire event name, e.g. <c>"desktop:run_started"</c>.
	/// </summary>
	public string Name { get; }
}

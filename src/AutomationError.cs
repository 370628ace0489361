namespace BridaVan;

/// <summary>
/// The newer name of <see cref="AutomationException"/> in the tool API (custom tools throw it to abort the whole run
/// rather than hand the agent a failed result; 008 Migration/RenamedApi maps the old name to it). It is an
/// <see cref="AutomationException"/>, so everything that handles the old one handles it.
/// </summary>
public class AutomationError(string message) : AutomationException(message);

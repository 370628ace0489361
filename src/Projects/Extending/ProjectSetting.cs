namespace BridaVan.Projects.Extending;

/// <summary>One setting of a project, with the name it is written under.</summary>
/// <param name="Area">The kind of setting the name names.</param>
/// <param name="Name">The name the setting is written under.</param>
/// <param name="Value">The value of the setting.</param>
/// <param name="Accepts">What the value may hold, in words a caller can show.</param>
public sealed record ProjectSetting(string Area, string Name, string Value, string Accepts);

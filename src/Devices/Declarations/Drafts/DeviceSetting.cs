namespace BridaVan.Devices.Declarations.Drafts;

/// <summary>One free-form setting a device carries.</summary>
/// <param name="Name">Setting key.</param>
/// <param name="Value">Setting value.</param>
public sealed record DeviceSetting(string Name, string Value);

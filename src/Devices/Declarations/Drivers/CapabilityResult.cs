namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>
/// Outcome of invoking one capability. Text or image is the payload; <see cref="IsError"/>
/// flags a failed invocation (isError:true in the MCP response) without raising an exception.
/// </summary>
public sealed record CapabilityResult(string? Text = null, string? Base64Image = null, bool IsError = false);

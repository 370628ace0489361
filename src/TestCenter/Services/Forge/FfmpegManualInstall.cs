namespace BridaVan.TestCenter.Services.Forge;

/// <param name="Instructions">The sentence that opens the manual-install section.</param>
/// <param name="Command">The command to run for the manual install.</param>
public sealed record FfmpegManualInstall(string Instructions, string Command);

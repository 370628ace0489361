namespace BridaVan.Operations.Run.Engine.Tools;

/// Per-tool configuration test. Implemented by tools whose configuration can be verified
/// the way that tool actually authenticates and talks. Returns whether the configuration
/// works plus a display string.
public interface IConfigTestable
{
    /// <summary>
    /// Success false means the check failed. The message is shown in either case, so it should read
    /// well on its own.
    /// </summary>
    ValueTask<(bool Success, string Message)> TestConfigAsync(
        IReadOnlyDictionary<string, string> config, CancellationToken cancellationToken = default);
}

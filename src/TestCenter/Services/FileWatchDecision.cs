namespace BridaVan.TestCenter.Services;

/// <summary>
/// The outcome of observing a file-watch trigger. <see cref="Next"/> always carries what was seen; <see cref="Fire"/> only says whether to run this time.
/// </summary>
/// <remarks>
/// The baseline advancing is deliberately independent of firing.
/// </remarks>
public sealed record FileWatchDecision(bool Fire, IReadOnlyList<string> FiredBy, FileWatchTrigger Next, bool Changed);

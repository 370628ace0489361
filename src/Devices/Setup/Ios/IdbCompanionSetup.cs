using BridaVan.Devices.Declarations.Setup;

namespace BridaVan.Devices.Setup.Ios;

/// <summary>
/// Facebook's idb_companion, which a managed iOS simulator is driven through (port 10882): met
/// when it is found (BRIDAVAN_IDB_COMPANION_PATH, PATH, Homebrew's folders). Off macOS the
/// simulator cannot run at all.
/// </summary>
public sealed class IdbCompanionSetup : SetupBase
{
    public const string Id = "idb-companion";

    private readonly Func<string?> _resolve;
    private readonly Func<bool> _isMacOS;

    public IdbCompanionSetup(Func<string?>? resolveCompanion = null, Func<bool>? isMacOS = null)
        : base(Id, "idb companion", purpose: "Facebook's idb_companion, which drives an iOS simulator for a test.")
    {
        _resolve = resolveCompanion ?? ResolveCompanion;
        _isMacOS = isMacOS ?? OperatingSystem.IsMacOS;
    }

    protected override Task<IReadOnlyList<Prerequisite>> ReadPrerequisitesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<Prerequisite>>(
        [
            .. _isMacOS() ? Array.Empty<Prerequisite>() : [new Prerequisite("macOS", false, PrerequisiteKind.Platform, "iOS simulators require macOS.")],
            new Prerequisite(
                "Install idb_companion",
                _isMacOS() && _resolve() is not null,
                PrerequisiteKind.Tooling,
                "Install it with Homebrew, or set BRIDAVAN_IDB_COMPANION_PATH to the one you have:",
                Command: "brew tap facebook/fb && brew install idb-companion",
                Url: "https://fbidb.io/docs/installation",
                LinkLabel: "idb"),
        ]);

    /// <summary>idb_companion where the iOS driver looks for it: BRIDAVAN_IDB_COMPANION_PATH, then PATH, then Homebrew's folders.</summary>
    private static string? ResolveCompanion()
    {
        if (Environment.GetEnvironmentVariable("BRIDAVAN_IDB_COMPANION_PATH") is { Length: > 0 } configured && File.Exists(configured))
            return configured;
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, "idb_companion"))
            .Append("/opt/homebrew/bin/idb_companion")
            .Append("/usr/local/bin/idb_companion")
            .FirstOrDefault(File.Exists);
    }
}

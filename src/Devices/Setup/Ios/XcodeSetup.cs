using BridaVan.Devices.Declarations.Setup;

namespace BridaVan.Devices.Setup.Ios;

/// <summary>
/// What an iOS simulator needs on the host: Apple's Xcode with its simulator runtimes.
///
/// One prerequisite: that <c>simctl</c> resolves through the active developer directory —
/// the signal the driver itself trusts.
/// </summary>
public sealed class XcodeSetup : SetupBase
{
    /// <summary>The setup's stable id.</summary>
    public const string Id = "xcode";

    /// <summary>Xcode's simulator controller — resolved through the active developer directory.</summary>
    private const string SimctlTool = "simctl";

    private readonly IProcessRunner _run;
    private readonly Func<string> _resolveXcrun;
    private readonly Func<bool> _isMacOS;
    private readonly Func<bool> _hasXcodeApp;

    /// <summary>
    /// Each seam falls back to the real host when null, so a test can replace any one of them and
    /// leave the others live.
    /// </summary>
    public XcodeSetup(
        IProcessRunner? runner = null,
        Func<string>? resolveXcrun = null,
        Func<bool>? isMacOS = null,
        Func<bool>? hasXcodeApp = null)
        : base(
            Id,
            "Xcode",
            purpose: "Apple's Xcode with its simulator runtimes, which an iOS simulator runs on.")
    {
        _run = runner ?? new RealProcessRunner();
        _resolveXcrun = resolveXcrun ?? Xcrun.Resolve;
        _isMacOS = isMacOS ?? OperatingSystem.IsMacOS;
        _hasXcodeApp = hasXcodeApp ?? (() => Directory.Exists("/Applications/Xcode.app"));
    }

    protected override async Task<IReadOnlyList<Prerequisite>> ReadPrerequisitesAsync(
        CancellationToken cancellationToken)
    {
        // Off macOS both Xcode steps are still listed, unsatisfied, after the macOS row, so the
        // checklist keeps the same steps on every host.
        if (!_isMacOS())
        {
            return [
                new Prerequisite(
                    "macOS",
                    IsFulfilled: false,
                    Kind: PrerequisiteKind.Variable,
                    Detail: "iOS simulators require macOS (Xcode's simctl).",
                    Command: null),
                ..Steps(hasXcodeApp: false, hasSimctl: false),
            ];
        }

        // Resolving xcrun does not prove the developer directory is set up. Check the tool the
        // driver itself runs rather than the resolver's first candidate.
        var hasSimctl = await HasSimctlAsync(cancellationToken);
        // A simctl that resolves implies Xcode is present, so the directory probe only runs when
        // simctl fails.
        var hasXcodeApp = hasSimctl || _hasXcodeApp();
        return Steps(hasXcodeApp, hasSimctl);
    }

    /// <summary>
    /// Order matters: installing Xcode comes before selecting it, and each step's satisfied flag is
    /// set on its own.
    /// </summary>
    private static IReadOnlyList<Prerequisite> Steps(bool hasXcodeApp, bool hasSimctl) =>
    [
        new(
            "Install Xcode from the App Store",
            IsFulfilled: hasXcodeApp,
            Kind: PrerequisiteKind.Environment,
            Detail: "iOS simulators need the FULL Xcode install — the Command Line Tools alone are " +
                    "not enough (idb_companion needs Xcode's simulator runtimes). Download Xcode " +
                    "from the App Store:",
            Command: null,
            Url: "https://apps.apple.com/app/xcode/id497799835",
            LinkLabel: "App Store",
            Installable: false),
        new(
            "Select Xcode and accept its license",
            IsFulfilled: hasSimctl,
            Kind: PrerequisiteKind.Environment,
            Detail: "Point the developer tooling at the full Xcode install and accept the license once:",
            Command: "sudo xcode-select -s /Applications/Xcode.app/Contents/Developer && " +
                     "sudo xcodebuild -license accept"),
    ];

    private async Task<bool> HasSimctlAsync(CancellationToken cancellationToken)
    {
        var xcrun = _resolveXcrun();
        // With no xcrun there is nothing to run, so simctl counts as missing without starting a
        // process.
        if (xcrun is null)
        {
            return false;
        }

        // Runs xcrun --find simctl; only the exit status is read, and the 10 second timeout keeps
        // a hung license prompt or a slow first run from stalling the read.
        var result = await _run.RunAsync(
            xcrun,
            ["--find", SimctlTool],
            timeout: SimctlProbeTimeout,
            cancellationToken: cancellationToken);
        return result.Ok;
    }

    private static readonly TimeSpan SimctlProbeTimeout = TimeSpan.FromSeconds(10);
}

using System.Text.RegularExpressions;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Shared.Network;

namespace BridaVan.Devices.Setup.Android;

/// <summary>
///   sdkmanager is the SDK's package manager and a Java program: it downloads over HTTPS and
///   ignores the machine's proxy, so this type points it at the proxy explicitly.
/// </summary>
public sealed class SdkmanagerTool
{
  public const string ToolName = "sdkmanager";
  private const string SetUpAgainRemedy = "Check the network and the proxy in Settings, then press Set up again.";
  // Comfortably more licences than any SDK image carries.
  private const int LicenseAcceptances = 50;
  // The highest value a percentage can have.
  private const int FullPercent = 100;
  private static readonly Uri SdkRepositoryUri = new("https://dl.google.com/android/repository/repository2-3.xml");

  // sdkmanager's progress bar while a transfer runs: "[=====>      ] 35% Unzipping...".
  private static readonly Regex PercentRx = new(
    @"\]\s*(?<percent>\d{1,3})%",
    RegexOptions.None,
    TimeSpan.FromSeconds(1)
  );

  private readonly AndroidSdk _sdk;
  private readonly Func<Uri, Uri?> _resolveProxy;

  internal SdkmanagerTool(AndroidSdk sdk, Func<Uri, Uri?>? resolveProxy)
  {
    _sdk = sdk;
    _resolveProxy = resolveProxy ?? NetworkProxyService.ResolveProxyFor;
  }

  /// <summary>
  ///   Whether sdkmanager can be found; <c>false</c> instead of an exception when it cannot.
  /// </summary>
  public bool IsAvailable => _sdk.ResolveToolPath(ToolName) != null;

  /// <summary>
  ///   Run sdkmanager against <paramref name="sdkRoot"/>, pointed at the machine's proxy (see
  ///   <see cref="ProxyArgs"/>). <paramref name="onOutputLine"/> receives what it writes, line by line.
  /// </summary>
  public Task<ProcessResult> RunAsync(
    string sdkRoot,
    IReadOnlyList<string> args,
    string? stdin = null,
    TimeSpan? timeout = null,
    Action<string>? onOutputLine = null,
    CancellationToken cancellationToken = default
  ) =>
    _sdk.RunToolAsync(
      ToolName,
      [$"--sdk_root={sdkRoot}", ..ProxyArgs(), ..args],
      stdin,
      timeout,
      onOutputLine,
      cancellationToken
    );

  /// <summary>
  ///   sdkmanager's proxy switches, from the proxy the machine's network settings resolve
  ///   for the SDK repository — empty when there is none. sdkmanager ignores the machine's
  ///   proxy entirely: it is a JVM and brings its own.
  /// </summary>
  internal IReadOnlyList<string> ProxyArgs()
  {
    var proxy = _resolveProxy(SdkRepositoryUri);
    // Empty args leave sdkmanager on a direct connection.
    if (proxy == null)
      return [];

    // A SOCKS proxy is passed as such; every other proxy as HTTP.
    var type = proxy.Scheme.StartsWith(
        "socks",
        StringComparison.OrdinalIgnoreCase
      )
      ? "socks"
      : "http";
    // Only host and port are passed, so credentials in the proxy URI are dropped; ProxyHint
    // explains this on failure.
    return [$"--proxy={type}", $"--proxy_host={proxy.Host}", $"--proxy_port={proxy.Port}"];
  }

  // Names the proxy the Android tools were pointed at, so a failure says which setting to check.
  internal string ProxyHint()
  {
    var proxy = _resolveProxy(SdkRepositoryUri);
    return proxy == null
      ? ""
      : $"\n\nThe Android tools were pointed at the proxy {proxy.Host}:{proxy.Port}. "
          + "A proxy that needs an explicit username and password cannot be passed to sdkmanager. "
          + "Ask your administrator to let this computer reach dl.google.com without a login, "
          + $"or set up the Android SDK on a network without that proxy.";
  }

  /// <summary>
  ///   Throws unless <paramref name="onDisk"/> says the package is installed.
  /// </summary>
  public void RequireInstalled(ProcessResult result, string what, bool onDisk)
  {
    if (onDisk)
      return;
    // The exit code is reported only when the run failed; a zero exit with nothing on disk reports
    // null.
    throw new ToolFailedException(
      "android-sdk",
      ToolName,
      result.Ok
        ? null
        : result.ExitCode,
      $"Setting up {what} did not complete"
      + (result.Ok ? ": sdkmanager reported success but installed nothing" : $" (exit {result.ExitCode})")
      + $". {SetUpAgainRemedy} sdkmanager said:",
      AndroidSdk.MeaningfulOutput(result) + ProxyHint()
    );
  }

  // Google's SDK terms must be accepted before package installs can proceed.
  internal async Task AcceptLicencesAsync(
    string sdkRoot,
    IProgress<SetupProgress>? progress,
    CancellationToken cancellationToken
  )
  {
    AndroidSdk.Report(progress, "Accepting licenses…");
    var result = await RunAsync(
      sdkRoot,
      ["--licenses"],
      string.Concat(Enumerable.Repeat("y\n", LicenseAcceptances)),
      TimeSpan.FromMinutes(5),
      cancellationToken: cancellationToken
    );
    // The licenses folder existing is taken as success, whatever the exit code was.
    if (Directory.Exists(Path.Combine(sdkRoot, "licenses")))
      return;
    throw new ToolFailedException(
      "android-sdk",
      ToolName,
      result.Ok
        ? null
        : result.ExitCode,
      "The Android SDK licences were not accepted, so Google's packages cannot be downloaded. "
        + "Press Set up again. If it fails again, run \"sdkmanager --licenses\" in a terminal and accept each licence. sdkmanager said:",
      AndroidSdk.MeaningfulOutput(result) + ProxyHint()
    );
  }

  /// <summary>
  ///   Install one package. <paramref name="what"/> names it the way the UI shows it ("the emulator", "the system image").
  ///   <paramref name="installed"/> checks afterwards whether the package is on disk.
  /// </summary>
  internal async Task InstallAsync(
    string sdkRoot,
    string package,
    string what,
    Func<bool> installed,
    TimeSpan timeout,
    IProgress<SetupProgress>? progress,
    CancellationToken cancellationToken
  )
  {
    var phase = $"Installing {what}…";
    AndroidSdk.Report(progress, phase);
    RequireInstalled(
      await RunAsync(
        sdkRoot,
        [package],
        timeout: timeout,
        onOutputLine: ProgressOf(percent => progress?.Report(new SetupProgress(phase, null, percent))),
        cancellationToken: cancellationToken
      ),
      what,
      installed()
    );
  }

  /// <summary>
  ///   Lifts sdkmanager's progress lines ("[= ] 12% Unzipping cmdline-tools.zip") into whole percentages — only where the
  ///   percentage moves.
  /// </summary>
  public static Action<string> ProgressOf(Action<int> report)
  {
    // Captured per callback, so each returned action tracks its own last percentage; repeats of
    // the same value are dropped.
    int? last = null;
    return line =>
    {
      if (PercentOf(line) is not { } percent || percent == last)
        return;
      last = percent;
      report(percent);
    };
  }

  internal static int? PercentOf(string line)
  {
    var match = PercentRx.Match(line);
    // NumberStyles.None refuses signs and spaces; values over 100 from a three-digit match are
    // discarded.
    return match.Success
      && int.TryParse(
        match.Groups["percent"].Value,
        System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture,
        out var percent
      )
      && percent <= FullPercent
        ? percent
        : null;
  }
}

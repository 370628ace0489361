using System.Globalization;
using System.Linq;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

/// <summary>
/// One system image, identified by the API + tag + ABI compound.
/// </summary>
public sealed record AndroidSystemImage(
    string Api,
    string Tag,
    string Abi)
{
  /// <summary>
  /// Index constants for the package split; part zero is the literal system-images prefix.
  /// </summary>
  private const int PackageParts = 4;
  private const int ApiLevelPart = 1;
  private const int VariantPart = 2;
  private const int AbiPart = 3;

  /// <summary>
  /// <c>system-images;{Api};{Tag};{Abi}</c>.
  /// </summary>
  public string Package => $"system-images;{Api};{Tag};{Abi}";

  /// <summary>
  /// Whether the image directory is on disk.
  /// </summary>
  public bool Installed { get; init; }

  /// <summary>
  /// The API level taken from the first run of digits in the API identifier, when there is one.
  /// </summary>
  public int? ApiLevel =>
      int.TryParse(
          new string(Api.SkipWhile(c => !char.IsAsciiDigit(c)).TakeWhile(char.IsAsciiDigit).ToArray()),
          NumberStyles.None,
          CultureInfo.InvariantCulture,
          out var level)
          ? level
          : null;

  /// <summary>
  /// Reads a <c>system-images;{api};{tag};{abi}</c> package identifier.
  /// </summary>
  public static AndroidSystemImage? TryParse(string package)
  {
    // Blank input yields null rather than a record with empty parts.
    if (string.IsNullOrWhiteSpace(package)) return null;
    var parts = package.Split(';');
    // Only exactly four parts match, so an extra or missing segment returns null instead of
    // throwing.
    return parts is [ "system-images", var api, var tag, var abi ]
        ? new AndroidSystemImage(api, tag, abi)
        : null;
  }
}

/// <summary>
/// Bytes holds the image's size on disk; RunsOnHost is carried as given and never derived here.
/// </summary>
public sealed record InstalledSystemImage(AndroidSystemImage Image, string Path, long Bytes, bool RunsOnHost);

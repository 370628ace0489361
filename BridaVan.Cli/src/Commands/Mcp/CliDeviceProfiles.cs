using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drafts;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Materialization.IosSimulator;
using BridaVan.Devices.Profiles;
using BridaVan.Persistence;
using BridaVan.Projects.Devices;
using BridaVan.Projects.Ports;
using BridaVan.TestCenter.Domain;
using File = System.IO.File;

namespace BridaVan.Cli.Commands.Mcp;

/// <summary>
/// The devices of a project in this CLI process. Reads, writes and removes the project's
/// <c>devices.json</c>, and resolves the options a device profile is built on.
/// </summary>
/// <param name="android">Suggests the Android emulator defaults and resolves their options.</param>
/// <param name="ios">Resolves the iOS devices and runtimes a simulator profile is built on.</param>
internal sealed class CliDeviceProfiles(AndroidEmulatorProvisioner android, IosSimulatorProvisioner ios) : IDeviceProfiles
{
  private readonly DevicesFile _file = new();

  private readonly DeviceOptionsResolver _options = new(android, ios);

  /// <summary>
  /// A missing file reads as an empty list with a null revision.
  /// </summary>
  public Task<ProjectDeviceList> ReadAsync(ProjectRoot root, CancellationToken cancellationToken = default)
  {
    (IReadOnlyList<BridaVan.Devices.Declarations.Profile> profiles, Revision revision) = Load(root);
    return Task.FromResult(new ProjectDeviceList([.. profiles.Select(Entry)], revision));
  }

  public async Task<DeviceEntry> SaveAsync(ProjectRoot root, DeviceDraft draft, Revision? expected, CancellationToken cancellationToken = default)
  {
    (IReadOnlyList<BridaVan.Devices.Declarations.Profile> profiles, Revision revision) = Load(root);
    // Optimistic concurrency: a non-null expected revision must match the bytes on disk now,
    // otherwise the save is refused as a conflict. A null expected revision always overwrites.
    if (expected != null && expected != revision)
      throw ProjectOperationException.Refused(ProjectRefusal.Conflict, $"devices.json of {root.Path} changed since it was read. Read the device again, then save it.");

    (BridaVan.Devices.Declarations.Profile saved, IReadOnlyList<BridaVan.Devices.Declarations.Profile> next) = DraftProfiles.Apply(draft, profiles);
    await WriteAsync(root, next, cancellationToken).ConfigureAwait(false);
    return Entry(saved);
  }

  public async Task RemoveAsync(ProjectRoot root, string id, CancellationToken cancellationToken = default)
  {
    IReadOnlyList<BridaVan.Devices.Declarations.Profile> profiles = Load(root).Profiles;
    // Removing an unknown id is refused as not found rather than ignored.
    if (!profiles.Any(p => p.Id == id))
      throw ProjectOperationException.Refused(ProjectRefusal.NotFound, $"The project has no device '{id}'.");
    await WriteAsync(root, [.. profiles.Where(p => p.Id != id)], cancellationToken).ConfigureAwait(false);
  }

  public Task<ProvisionOptions> OptionsAsync(DeviceDraftKind kind, CancellationToken cancellationToken = default) =>
    _options.ResolveAsync(kind, cancellationToken);

  /// <summary>
  /// Defaults are gathered from both provisioners before anything is written. An existing
  /// devices.json is left untouched.
  /// </summary>
  public async Task SeedTemplateAsync(ProjectRoot root, CancellationToken cancellationToken = default)
  {
    IReadOnlyList<BridaVan.Devices.Declarations.DeviceProfile> androidDefaults = await android.SuggestDefaultsAsync(cancellationToken).ConfigureAwait(false);
    IReadOnlyList<BridaVan.Devices.Declarations.DeviceProfile> iosDefaults = await ios.SuggestDefaultsAsync(cancellationToken).ConfigureAwait(false);
    List<BridaVan.Devices.Declarations.DeviceProfile> defaults = [.. androidDefaults, .. iosDefaults];
    try
    {
      _file.SeedIfMissing(root.Path, TemplateDevices.Order([], defaults));
    }
    catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
    {
      throw new ProjectOperationException($"Cannot write devices.json of {root.Path}: {failure.Message}", failure);
    }
  }

  /// <summary>
  /// The revision is taken from the raw bytes, so any change to the file, even whitespace, counts
  /// as a new revision.
  /// </summary>
  private (IReadOnlyList<BridaVan.Devices.Declarations.Profile> Profiles, Revision Revision) Load(ProjectRoot root)
  {
    string path = DevicesFile.PathIn(root.Path);
    if (!File.Exists(path))
      return ([], null);
    try
    {
      byte[] bytes = File.ReadAllBytes(path);
      // A leading byte order mark is stripped before parsing, but it still counts in the revision
      // bytes.
      return (_file.Deserialize(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF')), Revision.Of(bytes));
    }
    catch (Exception failure) when (failure is InvalidDataException or JsonException or IOException or UnauthorizedAccessException)
    {
      throw new ProjectOperationException($"Cannot read devices.json of {root.Path}: {failure.Message}", failure);
    }
  }

  /// <summary>
  /// Write failures become project errors; serialization errors are not caught here.
  /// </summary>
  private async Task WriteAsync(ProjectRoot root, IEnumerable<BridaVan.Devices.Declarations.Profile> profiles, CancellationToken cancellationToken)
  {
    try
    {
      await _file.WriteAsync(DevicesFile.PathIn(root.Path), profiles, cancellationToken).ConfigureAwait(false);
    }
    catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
    {
      throw new ProjectOperationException($"Cannot write devices.json of {root.Path}: {failure.Message}", failure);
    }
  }

  private static DeviceEntry Entry(BridaVan.Devices.Declarations.Profile profile) =>
    new(profile.Id, profile.Name, DeviceDraftKinds.Name(DraftProfiles.KindOf(profile)), DraftProfiles.SettingsOf(profile));
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Devices.Profiles;
using BridaVan.Operations.Run.Host;
using BridaVan.Persistence;
using BridaVan.Projects.Ports;
using BridaVan.TestCenter.Domain;
using File = System.IO.File;

namespace BridaVan.Cli.Commands.Mcp;

/// <summary>
/// The devices of a project from this machine. Reads the project's
/// <c>devices.json</c> and overlays the devices that run sessions are using right now.
/// </summary>
internal sealed class CliDeviceCatalog(RunServicePorts runService) : IDeviceCatalog
{
  /// <summary>
  /// A project without devices.json has no devices, which is an empty list and not an error.
  /// </summary>
  public async Task<IReadOnlyList<DeviceAvailability>> ListAsync(ProjectRoot root, CancellationToken cancellationToken = default)
  {
    string path = DevicesFile.PathIn(root.Path);
    if (!File.Exists(path))
      return [];
    IReadOnlyList<BridaVan.Devices.Declarations.Profile> profiles;
    try
    {
      profiles = new DevicesFile().Read(path);
    }
    catch (Exception failure) when (failure is InvalidDataException or JsonException or IOException or UnauthorizedAccessException)
    {
      // Read and parse failures are reported as one project error that names the project root.
      throw new ProjectOperationException($"Cannot read devices.json of {root.Path}: {failure.Message}", failure);
    }

    // Busy devices are looked up by profile id; a device not in the map gets null, meaning it is
    // free.
    IReadOnlyDictionary<string, string> busy = await runService.BusyDevicesAsync(cancellationToken).ConfigureAwait(false);
    return [.. profiles.Select(p => new DeviceAvailability(p.Id, p.Name, p.Kind, busy.GetValueOrDefault(p.Id)))];
  }
}

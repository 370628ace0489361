using BridaVan.Devices.Declarations;
using BridaVan.Devices.Profiles;
using BridaVan.Shared;

namespace BridaVan.Devices.DeviceCenter.Services;

public sealed partial class ProjectProfileBinder
{
    /// <summary>
    /// Seeds the live list from the open project's <c>devices.json</c>. A refresh of the same
    /// project (<paramref name="refresh"/>) skips the read when one of our own saves lands
    /// meanwhile; a fresh bind also merges the provisioning defaults in.
    /// </summary>
    private void Reload(bool refresh)
    {
        if (_projects.Current is not { } project) return;
        string path = DevicesFile.PathIn(project.FullPath);
        long generation;
        lock (_mirrorGate) generation = _saveGeneration;

        IReadOnlyList<Profile> read = [];
        if (File.Exists(path))
        {
            try { read = _file.Read(path); }
            catch (Exception exception) when (Boundary.Tolerates(exception))
            {
                Console.WriteLine($"[ProjectProfileBinder] reading {path} failed: {exception.Message}");
                _readFailed = true;
                return;
            }
        }
        _readFailed = false;

        lock (_mirrorGate)
        {
            if (refresh && generation != _saveGeneration) return;
            _profiles.ReplaceAll(read);
        }
        if (!refresh) _ = SeedProvisionedDefaultsAsync(path);
    }
}

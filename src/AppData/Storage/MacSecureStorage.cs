namespace BridaVan.AppData.Storage;

using System.Diagnostics;

using BridaVan.Shared.Storage;

/// <summary>
/// Secrets in the macOS keychain, under the service <c>com.bridavan.desktop.mac</c>.
/// Reads and writes go through <c>/usr/bin/security</c>.
/// </summary>
public sealed class MacSecureStorage : IStrictSecureStorage
{
    private const string Service = "com.bridavan.desktop.mac";
    private const string SecurityTool = "/usr/bin/security";
    /// <summary>
    /// Exit code security returns when the item does not exist.
    /// </summary>
    private const int ItemNotFound = 44;

    public async Task<string?> GetAsync(string key)
    {
        (int code, _, string stderr) = await RunSecurityAsync(
            "find-generic-password", "-s", Service, "-a", Sanitize(key), "-g");
        // Lenient read: any failure, including a locked keychain, reads as "no secret". Use
        // GetStrictAsync to tell them apart.
        return code == 0 ? KeychainPassword.Parse(stderr) : null;
    }

    public async Task<string?> GetStrictAsync(string key)
    {
        (int code, _, string stderr) = await RunSecurityAsync(
            "find-generic-password", "-s", Service, "-a", Sanitize(key), "-g");
        if (code == ItemNotFound)
        {
            return null;
        }

        if (code != 0)
        {
            // Locked keychain, refused prompt: never masked as "no secret".
            throw new IOException($"Keychain read failed for '{key}': {stderr.Trim()}");
        }

        return KeychainPassword.Parse(stderr);
    }

    /// <summary>
    /// The value goes through the argument list, so it is visible in the process list while
    /// security runs.
    /// </summary>
    public async Task SetAsync(string key, string value)
    {
        // -U updates an item that already exists.
        (int code, _, string stderr) = await RunSecurityAsync(
            "add-generic-password", "-s", Service, "-a", Sanitize(key), "-w", value, "-U");
        if (code != 0)
        {
            throw new InvalidOperationException($"Keychain write failed for '{key}': {stderr.Trim()}");
        }
    }

    public async Task RemoveAsync(string key)
    {
        (int code, _, string stderr) = await RunSecurityAsync(
            "delete-generic-password", "-s", Service, "-a", Sanitize(key));
        // Removing an absent item is not an error.
        if (code is not (0 or ItemNotFound))
        {
            throw new IOException($"Keychain delete failed for '{key}': {stderr.Trim()}");
        }
    }

    private static async Task<(int ExitCode, string Stdout, string Stderr)> RunSecurityAsync(
        params string[] args)
    {
        // UseShellExecute must be false for the redirects to work; ArgumentList passes each
        // argument unquoted and unsplit.
        ProcessStartInfo psi = new(SecurityTool)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        using Process process = Process.Start(psi)
            ?? throw new InvalidOperationException("Could not start the macOS `security` tool.");

        // Read before WaitForExit, or a chatty child deadlocks on a full pipe.
        Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync()
            , stderrTask = process.StandardError.ReadToEndAsync();
        // Exit code is only valid after the process exits.
        await process.WaitForExitAsync();
        return (process.ExitCode, await stdoutTask, await stderrTask);
    }

    /// <summary>
    /// Keychain account names use the same sanitizing as file names, so the same key maps to the
    /// same name on both platforms.
    /// </summary>
    private static string Sanitize(string key) => AppDataPaths.Sanitize(key);
}

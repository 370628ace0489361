using System.Diagnostics;

namespace BridaVan.Desktop.Core.Mcp.Clients;

/// <summary>An AI client's command-line tool, found at the first of its candidate locations that holds it.</summary>
public sealed class ClientCli(string name, IReadOnlyList<string> locations)
{
    /// <summary>The tool's name, as typed in a terminal.</summary>
    public string Name => name;

    /// <summary>The tool's path; null when it is installed at none of its locations.</summary>
    public string? Find() => locations.FirstOrDefault(File.Exists);

    /// <summary>Runs the tool with <paramref name="arguments"/>: whether it succeeded, and what it printed.</summary>
    public async Task<(bool Success, string Output)> RunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken = default)
    {
        if (Find() is not { } path)
        {
            return (false, name + " was not found.");
        }

        var start = new ProcessStartInfo(path) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            var text = ((await output.ConfigureAwait(false)) + (await error.ConfigureAwait(false))).Trim();
            return (process.ExitCode == 0, text.Length > 0 ? text : $"{name} exited with code {process.ExitCode}.");
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return (false, $"{name} could not be started: {e.Message}.");
        }
    }
}

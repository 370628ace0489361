using System.Diagnostics;

namespace BridaVan.AppData.Processes;

/// <summary>Starts a program that lives on by itself: no window, nothing read from it, not ended with this process.</summary>
public static class DetachedProcess
{
    public static void Start(string program, IReadOnlyList<string> arguments)
    {
        var start = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start);
    }
}

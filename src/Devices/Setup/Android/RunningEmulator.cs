namespace BridaVan.Devices.Setup.Android;

/// <summary>A running emulator: the console port it listens on and the AVD it runs.</summary>
public sealed record RunningEmulator(int ConsolePort, string Avd)
{
    private const string SerialPrefix = "emulator-";

    /// <summary>The emulator's adb serial.</summary>
    public string Serial => SerialPrefix + ConsolePort;

    /// <summary>The console port an <c>emulator-&lt;port&gt;</c> serial names, else null.</summary>
    public static int? ConsolePortOf(string serial)
        => serial.StartsWith(SerialPrefix, StringComparison.Ordinal) && int.TryParse(serial[SerialPrefix.Length..], out var port)
            ? port
            : null;
}

using System.IO;

namespace BridaVan.Run.Headless;

/// <summary>The options every command shares.</summary>
internal sealed record GlobalArgs
{
    /// <summary>
    /// Defaults to CI, so without an explicit mode no prompt or interactive step happens.
    /// </summary>
    public CliMode Mode { get; init; } = CliMode.Ci;

    public bool Color { get; init; }

    public bool ErrorColor { get; init; }

    /// <summary>
    /// Colour is off by default for both streams.
    /// </summary>
    public Verbosity Verbosity { get; init; } = Verbosity.Normal;

    /// <summary>The console a command writes to, with these options applied.</summary>
    public CliConsole Console(TextWriter output, TextWriter error) =>
        new(output, error, Color, ErrorColor, Verbosity);
}

using System.Text.Json;
using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Host;

/// <summary>
/// One run as the run host hands it on: to a worker process as the first line of its standard input, and from a
/// desktop to the host. Relative paths are taken against <see cref="ProjectRoot"/>.
/// </summary>
/// <param name="ProjectRoot">The project the run runs in.</param>
/// <param name="Target">The test file or folder the run walks.</param>
/// <param name="Plan">The test plan it runs, or <c>null</c>.</param>
/// <param name="DeviceId">The device profile it runs on, or <c>null</c> for the project's default.</param>
/// <param name="Output">The run's own folder.</param>
/// <param name="Origin">What started the run.</param>
/// <param name="OriginDetail">Which trigger, mail or command did.</param>
/// <param name="Label">The run's label.</param>
/// <param name="TestFiles">The tests chosen of the target, or <c>null</c> for all.</param>
/// <param name="RunId">The run's id, when the one who files it chose it.</param>
public sealed record RunOrder(
    string ProjectRoot,
    string Target,
    string? Plan,
    string? DeviceId,
    string? Output,
    RunSource Origin,
    string? OriginDetail,
    string? Label,
    IReadOnlyList<string>? TestFiles,
    string? RunId)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The order as one line of JSON, without line breaks.</summary>
    public string ToLine() => JsonSerializer.Serialize(this, Json);

    /// <summary>Reads the order a line holds.</summary>
    /// <exception cref="InvalidDataException">The line is missing or is no order.</exception>
    public static RunOrder FromLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) throw new InvalidDataException("No run order was given: the first input line is empty.");
        RunOrder? order;
        try
        {
            order = JsonSerializer.Deserialize<RunOrder>(line, Json);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"The run order cannot be read: {ex.Message}", ex);
        }

        if (order is null || string.IsNullOrEmpty(order.ProjectRoot) || string.IsNullOrEmpty(order.Target))
            throw new InvalidDataException("The run order names no project or no target.");
        return order;
    }
}

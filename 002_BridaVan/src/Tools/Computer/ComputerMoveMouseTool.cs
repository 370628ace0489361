using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Agents;

using BridaVan.Agents.ActResult;
using BridaVan.Shared.Actions;

namespace BridaVan.Tools.Computer;

/// <summary>
/// A tool to move the mouse cursor to a given position.
/// </summary>
public sealed partial class ComputerMoveMouseTool : ComputerBaseTool
{
    /// <summary>
    /// Invokes the tool to move the mouse to the given position.
    /// </summary>
    /// <param name="input">The input to the tool. It contains the "x" and "y" coordinates as separate parameters.</param>
    /// <param name="cancellationToken">An optional cancellation token.</param>
    /// <returns>The <see cref="ToolResult"/> containing the result of the tool call.</returns>
    /// <remarks>
    /// The <c>input</c> contains the "x" and "y" coordinates as separate parameters.
    /// The <c>input</c> is a <see cref="JsonObject"/> that contains the "x" and "y" coordinates as separate parameters.
    /// An example input is: { "x": 100, "y": 200 }
    /// The <see cref="ToolResult"/> is a string that contains the result of the tool call.
    /// </remarks>
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var (x, y) = ParseCoordinates(input["x"], input["y"]);
        await AgentOs.MouseMoveAsync(x, y, 500, cancellationToken).ConfigureAwait(false);
        return $"Mouse was moved to position ({x}, {y}).";
    }

    internal static (int X, int Y) ParseCoordinates(JsonNode? x, JsonNode? y)
    {
        // "x" and "y" values should be separate parameters. Try to retrieve them directly.

        if (x is JsonValue xValue && xValue.TryGetValue<int>(out int xRes) &&
            y is JsonValue yValue && yValue.TryGetValue<int>(out int yRes))
        {
            return (xRes, yRes);
        }

        // If the direct retrieval failed, try to parse the values from a coordinate-like string, e.g. "100,200".

        string combined = $"{x?.ToString()},{y?.ToString()}";
        // Both nodes are joined with a comma, so a pair packed into one value still parses. For
        // example, x = "100,200" with y missing gives "100,200," and yields 100 and 200. A missing
        // node contributes empty text.
        var matches = NumberPattern().Matches(combined);
        // Exactly two numbers are required. A decimal such as x = 1.5, y = 2 gives "1.5,2", which
        // holds three matches and is rejected.
        if (matches.Count != 2)
        {
            throw new ArgumentException(
                $"Could not parse mouse_move coordinates from provided parameters x={x}, y={y}." +
                " The parameters x and y must be passed as separate integer values!"
            );
        }

        // The digit runs are unbounded, so a value beyond the int range makes int.Parse throw
        // OverflowException rather than the ArgumentException above.
        return (
            x: int.Parse(matches[0].Value, CultureInfo.InvariantCulture),
            y: int.Parse(matches[1].Value, CultureInfo.InvariantCulture)
        );
    }

    /// <summary>
    /// The optional leading minus keeps negative coordinates intact.
    /// </summary>
    [GeneratedRegex(@"-?\d+")]
    private static partial Regex NumberPattern();
}

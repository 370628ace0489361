using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.TestCenter.Domain;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Hosting;

/// <summary>
/// Wraps a tool so a filesystem failure comes back to the model as a refusal it can act on, instead of an exception the
/// client sees as an internal error.
/// </summary>
/// <remarks>
/// Nothing hides a bug with this: a failure with no meaning on disk still bubbles up.
/// </remarks>
internal sealed class RefusingTool(McpServerTool inner, IReadOnlyCollection<string>? bound = null) : DelegatingMcpServerTool(inner)
{
	/// <summary>
	/// The schema is rewritten once, at construction, so every listing advertises the same shape
	/// the call is checked against.
	/// </summary>
	private readonly Tool _protocolTool = Portable(inner.ProtocolTool, bound ?? []);

	/// <inheritdoc />
	public override Tool ProtocolTool => _protocolTool;

	/// <inheritdoc />
	public override async ValueTask<CallToolResult> InvokeAsync(
		RequestContext<CallToolRequestParams> request,
		CancellationToken cancellationToken = default)
	{
		// Only project and filesystem failures are turned into refusals; anything else still
		// propagates to the client as an error.
		try
		{
			return await base.InvokeAsync(request, cancellationToken).ConfigureAwait(false);
		}
		catch (ProjectOperationException failure)
		{
			// The refusal reason travels alongside the message so the model can branch on it
			// without parsing text.
			return Refused(failure.Refusal, failure.Message);
		}
		// A name can be rejected by path normalization too without being the caller's mistake.
		catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException)
		{
			// No reason is known here, so the result carries the message alone in both text and
			// structured content.
			return Refused(null, failure.Message);
		}
	}

	/// <summary>
	/// The refusal as the CLI prints it: the reason the caller branches on, then the sentence that tells them what to do,
	/// both inside <c>structuredContent</c> and in the text block every client renders.
	/// </summary>
	public static CallToolResult Refused(ProjectRefusal? reason, string message) =>
		new()
		{
			IsError = true,

			Content = [new TextContentBlock { Text = reason is { } decided ? $"{decided}: {message}" : message, }],

			StructuredContent = JsonSerializer.SerializeToElement(new RefusalContent(reason?.ToString(), message)),
		};

	/// <summary>
	/// The tool's input schema, made acceptable to strict clients.
	/// </summary>
	/// <remarks>
	/// A bound argument is removed together with its requiredness, and a <c>"type"</c> array that names "null" beside
	/// one other type is narrowed to that type, on each argument and on its items.
	/// </remarks>
	private static Tool Portable(Tool tool, IReadOnlyCollection<string> bound)
	{
		// A schema that is not an object with a "properties" object is passed through unchanged,
		// bound names included.
		if (JsonNode.Parse(tool.InputSchema.GetRawText()) is not JsonObject schema
			|| schema["properties"] is not JsonObject properties)
		{
			return tool;
		}

		// A bound argument is supplied by the deployment, not named by the model.
		foreach (string name in bound)
		{
			properties.Remove(name);
		}

		// Dropping a bound name from "properties" without dropping it here would leave an argument
		// required that can never be supplied.
		if (schema["required"] is JsonArray required)
		{
			foreach (string name in bound)
			{
				required.Remove(required.FirstOrDefault(node => (string?)node == name));
			}
		}

		foreach ((_, JsonNode? node) in properties)
		{
			if (node is JsonObject described)
			{
				DropNull(described);

				if (described["items"] is JsonObject items)
				{
					DropNull(items);
				}
			}
		}

		// This writes back into the same Tool instance the inner tool exposes, so its schema
		// changes too.
		tool.InputSchema = JsonSerializer.SerializeToElement(schema);
		return tool;
	}

	/// <summary>
	/// Narrows a <c>"type"</c> array to its single entry other than "null", if it has exactly one.
	/// </summary>
	private static void DropNull(JsonObject described)
	{
		if (described["type"] is JsonArray types)
		{
			// For example, ["string","null"] leaves ["string"] and becomes "string";
			// ["string","integer","null"] leaves two and stays an array.
			List<JsonNode?> sets = types.Where(type => (string?)type != "null").ToList();

			if (sets is [_])
			{
				// The node still belongs to the array, so it is cloned before being given a new
				// parent.
				described["type"] = sets[0]!.DeepClone();
			}
		}
	}

	/// <summary>The refusal the tool result carries on <c>structuredContent</c>, as a transport that cannot decode
	/// <see cref="ProjectRefusal"/> still gets something it can read.</summary>
	private sealed record RefusalContent(string? Reason, string Message);
}

using ModelContextProtocol.Protocol;

namespace BridaVan.McpServer.Hosting;

/// <summary>
/// The icons the server advertises to hosts, read from embedded resources and carried as data URIs.
/// </summary>
internal static class ServerIcons
{
	/// <summary>
	/// Built once on first access; a missing resource throws then and the type cannot be used
	/// afterwards.
	/// </summary>
	public static IList<Icon> All { get; } = [
		Of("bridavan-mcp-icon.svg", "image/svg+xml", "any"),
		Of("bridavan-mcp-icon.png", "image/png", "32x32"),
	];

	private static Icon Of(string resource, string mimeType, string size)
	{
		// The resource name must match the embedded name exactly, including case.
		using var source = typeof(ServerIcons).Assembly.GetManifestResourceStream(resource)
			?? throw new FileNotFoundException($"The icon {resource} is not embedded in {nameof(BridaVan)}.{nameof(McpServer)}.", resource);
		using var bytes = new MemoryStream();
		source.CopyTo(bytes);

		return new()
		{
			Source = $"data:{mimeType};base64,{Convert.ToBase64String(bytes.ToArray())}",
			MimeType = mimeType,
			Sizes = [size],
		};
	}
}

using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Devices.Declarations;
using BridaVan.Operations.Run.Engine;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

[StoreTool(Id = "computer_list_files", Kind = ToolKind.Optional, Name = "List remote files", Icon = "folder-search",
	Blurb = "See what files are in a folder on the test machine.",
	Details = "Lets the agent list a directory on the machine it's driving — useful for checking that an export, download or generated report actually appeared, and for finding its filename when that name isn't predictable. You set one or more base folders when you turn this on, and the agent can't look outside them.",
	ConfigType = typeof(ComputerListFilesTool.Config))]
public sealed class ComputerListFilesTool : Tool, IConfigurableTool
{
	private readonly Func<string, CancellationToken, Task<IReadOnlyList<string>>> _getFileNames;

	/// <summary>
	/// Until Configure runs, BaseDir is empty and every call returns the "no base directory" error.
	/// </summary>
	private Config _config = new();

	private ComputerListFilesTool(Func<string, CancellationToken, Task<IReadOnlyList<string>>> getFileNames)
		: base("computer_list_files", BuildDescription([]), new JsonObject
		{
			["type"] = "object",
			["properties"] = new JsonObject
			{
				["path"] = new JsonObject
				{
					["type"] = "string",
					["description"] = "Subdirectory to list — relative (tried against each configured "
						+ "base directory) or an absolute path inside one of them. Omit to list every "
						+ "configured base directory.",
				},
			},
			["required"] = new JsonArray(),
		})
	{
		_getFileNames = getFileNames;
	}

	public ComputerListFilesTool(BridaVan.Devices.Drivers.AgentOS.ComputerTarget target) : this(target.GetFileNamesAsync)
	{
	}

	public void Configure(IReadOnlyDictionary<string, string> config)
	{
		_config = StoreToolConfigBinder.Bind<Config>(config);
		// The description is rebuilt so the model is told about the extension filter. Extensions
		// are sorted to keep the text the same for the same set.
		Description = BuildDescription(_config.AllowedExtensions);
	}

	private static string BuildDescription(IReadOnlyCollection<string> allowedExts)
	{
		string allowedMsg = allowedExts.Count > 0
			? " Only files with the following extensions are returned: "
				+ string.Join(", ", allowedExts.Order()) + "."
			: "";
		return "List files in a directory on the machine being controlled via AgentOS. "
			+ "Only paths within the configured base directories are accessible."
			+ allowedMsg
			+ " Returns a newline-separated list of file names.";
	}

	public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
	{
		IReadOnlyList<string> baseDirs = ToolPathValidation.SplitList(_config.BaseDir);
		if (baseDirs.Count == 0)
		{
			return ToolResult.Error("No base directory configured for this tool.");
		}

		string rawPath = input["path"]?.GetValue<string>() ?? "";
		// A whitespace-only path counts as omitted and lists the base directories.
		if (string.IsNullOrWhiteSpace(rawPath))
		{
			return await ListBaseDirsAsync(baseDirs, cancellationToken).ConfigureAwait(false);
		}

		if (RemotePaths.IsAbsolute(rawPath))
		{
			return await ListAbsoluteAsync(rawPath, baseDirs, cancellationToken).ConfigureAwait(false);
		}

		return await ListRelativeAsync(rawPath, baseDirs, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>No path given: list each configured base directory, so the folder the tool is
	/// pinned to stays visible without the agent having to guess it.</summary>
	private async ValueTask<ToolResult> ListBaseDirsAsync(IReadOnlyList<string> baseDirs, CancellationToken cancellationToken)
	{
		// A single base is listed bare. With several, each gets a "dir:" header and its own
		// failure note, so one unreadable folder doesn't hide the others.
		if (baseDirs.Count == 1)
		{
			(IReadOnlyList<string>? fileNames, string? error) = await ListAsync(baseDirs[0], cancellationToken).ConfigureAwait(false);
			return error is not null
				? ToolResult.Error(error)
				: ToolResult.FromText(Render(fileNames!));
		}

		StringBuilder output = new();
		foreach (string dir in baseDirs)
		{
			(IReadOnlyList<string>? fileNames, string? error) = await ListAsync(dir, cancellationToken).ConfigureAwait(false);
			output.AppendLine($"{dir}:");
			output.AppendLine(error is not null ? $"(could not list: {error})" : Render(fileNames!));
			output.AppendLine();
		}
		// TrimEnd drops the blank line left after the last directory.
		return ToolResult.FromText(output.ToString().TrimEnd());
	}

	/// <summary>An absolute path — listed only when it stays inside a configured base
	/// directory.</summary>
	private async ValueTask<ToolResult> ListAbsoluteAsync(string rawPath, IReadOnlyList<string> baseDirs, CancellationToken cancellationToken)
	{
		// Containment is checked before anything is listed. A path inside any one configured base
		// is enough.
		if (!baseDirs.Any(dir => RemotePaths.IsInside(rawPath, dir)))
		{
			return ToolResult.Error("Access denied: path is outside the configured base directories.");
		}
		(IReadOnlyList<string>? fileNames, string? error) = await ListAsync(rawPath, cancellationToken).ConfigureAwait(false);
		return error is not null
			? ToolResult.Error($"Could not list files: {error}")
			: ToolResult.FromText(Render(fileNames!));
	}

	/// <summary>A relative path is tried against every configured base, not just the first —
	/// with several configured, this reaches the subfolders of each one.</summary>
	private async ValueTask<ToolResult> ListRelativeAsync(string rawPath, IReadOnlyList<string> baseDirs, CancellationToken cancellationToken)
	{
		// A join that escapes its own base, such as "../x", is dropped for that base only.
		List<(string BaseDir, string Resolved)> candidates = baseDirs
			.Select(dir => (BaseDir: dir, Resolved: RemotePaths.Join(dir, rawPath)))
			.Where(c => RemotePaths.IsInside(c.Resolved, c.BaseDir))
			.ToList();
		if (candidates.Count == 0)
		{
			return ToolResult.Error("Access denied: path is outside the configured base directories.");
		}

		string? lastError = null;
		// The first base that lists successfully wins and the rest are not tried. On total failure
		// only the last error is reported.
		foreach ((string _, string resolved) in candidates)
		{
			(IReadOnlyList<string>? fileNames, string? error) = await ListAsync(resolved, cancellationToken).ConfigureAwait(false);
			if (error is null)
			{
				return ToolResult.FromText(Render(fileNames!));
			}
			lastError = error;
		}
		return ToolResult.Error($"Could not list '{rawPath}' under any of the {candidates.Count} configured base directories. Last error: {lastError}");
	}

	/// <summary>One directory listing, its failure as a message rather than an exception.</summary>
	private async ValueTask<(IReadOnlyList<string>? FileNames, string? Error)> ListAsync(string directory, CancellationToken cancellationToken)
	{
		try
		{
			return (await _getFileNames(directory, cancellationToken).ConfigureAwait(false), null);
		}
		catch (OperationCanceledException)
		{
			// Cancellation is rethrown so it ends the call instead of turning into an error
			// message.
			throw;
		}
		catch (Exception e) when (Boundary.Tolerates(e))
		{
			return (null, e.Message);
		}
	}

	private string Render(IReadOnlyList<string> fileNames)
	{
		// Path.GetExtension includes the dot, which matches the dotted, case-insensitive set.
		// "report.CSV" passes a ".csv" filter. An empty set lets every name through.
		IEnumerable<string> filtered = fileNames
			.Where(f => _config.AllowedExtensions.Count == 0 || _config.AllowedExtensions.Contains(Path.GetExtension(f)))
			.Order(StringComparer.OrdinalIgnoreCase);
		IReadOnlyList<string> resolved = filtered.ToList();
		// An empty or fully filtered listing returns a marker instead of empty text.
		return resolved.Count == 0 ? "(no entries match)" : string.Join("\n", resolved);
	}

	private sealed class Config
	{
		[StoreToolConfigField(Label = "Base directories", Required = true, Kind = StoreToolConfigFieldKind.PathList, DevicePath = true,
			Hint = "Folders on the test machine (the computer the agent controls) — use that machine's path style.")]
		public string BaseDir { get; set; } = "";

		[StoreToolConfigField(Label = "Allowed file extensions", Placeholder = ".log,.txt,.csv")]
		public string FileExtensions { get; set; } = "";

		private IReadOnlySet<string>? _allowedExtensions;
		/// <summary>
		/// Built once on first read; later changes to FileExtensions are not seen. For example,
		/// "log, .txt" becomes {".log", ".txt"}.
		/// </summary>
		public IReadOnlySet<string> AllowedExtensions =>
			_allowedExtensions ??= FileExtensions
				.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
				.Select(e => e.StartsWith('.') ? e : "." + e)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
	}
}

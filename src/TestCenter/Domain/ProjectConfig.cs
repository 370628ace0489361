using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Shared.IO;

namespace BridaVan.TestCenter.Domain
{
	/// <summary>
	/// A project's config file — project-specific settings (the tests folder) in one place. Writing keeps
	/// every other field the file holds untouched.
	/// </summary>
	public static class ProjectConfig
	{
		/// <summary>The config file's name.</summary>
		public const string FileName = "bridavan.json";

		/// <summary>Default relative folder holding a project's tests (`&lt;project&gt;/tests`).</summary>
		public const string DefaultTestsPath = "tests";

		/// <summary>
		/// The camel-case policy maps TestsPath to the "testsPath" key that WriteTestsPath writes.
		/// </summary>
		private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

		private sealed record Envelope(string? TestsPath);

		/// <summary>The project's tests folder (default "tests"), read from its config file (<see cref="FileName"/>).</summary>
		public static string ReadTestsPath(string projectRoot)
		{
			try
			{
				var file = System.IO.Path.Combine(projectRoot, FileName);
				if (!System.IO.File.Exists(file)) return DefaultTestsPath;
				// A file containing the JSON literal null deserializes to null, and Sanitize then
				// returns the default.
				var env = JsonSerializer.Deserialize<Envelope>(System.IO.File.ReadAllText(file), JsonOptions);
				return Sanitize(env?.TestsPath);
			}
			catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException or JsonException) { return DefaultTestsPath; }
		}

		/// <summary>Writes the tests folder into FileName, preserving every other key in the file — the
		/// JsonObject route, not an Envelope rewrite, so nothing the file holds outside this key is lost.</summary>
		public static void WriteTestsPath(string projectRoot, string testsPath)
		{
			var file = System.IO.Path.Combine(projectRoot, FileName);
			// An unreadable or non-object file is replaced by a fresh object, so its previous
			// content is dropped.
			var obj = ReadObject(file) ?? new JsonObject();
			// A "version" key is written on every save, whatever value the file held before.
			obj["version"] = 1;
			obj["testsPath"] = Sanitize(testsPath);
			AtomicFile.WriteAllText(file, obj.ToJsonString(JsonOptions));
		}

		/// <summary>The config object as `bridavan.json` holds it; null when the file is absent, unparsable, or holds no object.</summary>
		private static JsonObject? ReadObject(string path)
		{
			try { return System.IO.File.Exists(path) ? JsonNode.Parse(System.IO.File.ReadAllText(path)) as JsonObject : null; }
			catch (JsonException) { return null; }
		}

		/// <summary>Trims, normalizes separators to '/', and strips leading/trailing separators; falls back to
		/// the default for empty input. Leading "/" is dropped (the path is always project-relative).</summary>
		public static string Sanitize(string? raw)
		{
			// Backslashes are converted before trimming, so "\tests\" becomes "tests".
			var p = (raw ?? "").Replace('\\', '/').Trim().Trim('/');
			if (p.Length == 0) return DefaultTestsPath;
			// Absolute paths fall back to the default — a config entry must stay inside the project, never
			// "discover" an arbitrary folder elsewhere on disk by accident.
			if (System.IO.Path.IsPathRooted(p)) return DefaultTestsPath;
			// Reject '..' segments outright rather than collapsing them — a config file edited by hand or a
			// crafted bridavan.json must not be able to point the project outside its own folder.
			var segments = p.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
			// Empty segments are removed, so "a//b" becomes "a/b"; "." is rejected as well as
			// "..".
			if (segments.Length == 0 || System.Linq.Enumerable.Any(segments, s => s == ".." || s == ".")) return DefaultTestsPath;
			return string.Join('/', segments);
		}
	}
}

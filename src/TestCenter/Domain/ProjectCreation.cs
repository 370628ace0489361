using System;
using System.Threading.Tasks;
using BridaVan.TestCenter.Services;

namespace BridaVan.TestCenter.Domain
{
	/// <summary>
	/// Creating and opening projects folder by folder. Project paths are absolute: a relative path would
	/// resolve against wherever the process happens to run. A folder the system keeps closed is reported as
	/// an explained refusal telling the person what to grant.
	/// </summary>
	public sealed class ProjectCreation(RecentProjectsStore recents, BridaVan.Projects.Devices.ProjectDevices? devices = null)
	{
		private readonly RecentProjectsStore _recents = recents;
		private readonly BridaVan.Projects.Devices.ProjectDevices? _devices = devices;

		/// <summary>
		/// Creates a new project at exactly <paramref name="path"/> — that folder and no other — with the content of
		/// <paramref name="template"/>. The folder must not already be a project, and the path must be absolute:
		/// naming "c:\projects\newproj" must not create a doubly nested "c:\projects\newproj\newproj".
		/// </summary>
		/// <returns>The absolute path that was created.</returns>
		public async Task<string> CreateAsync(string path, ProjectTemplateKind template)
		{
			// Absolute() trims a trailing separator, so "c:\p\" and "c:\p" name the same project
			// in the recents list.
			var folder = Absolute(path);
			// An existing project must not have its config overwritten by a newly chosen template.
			if (ProjectScaffold.IsProject(folder))
				throw ProjectOperationException.Refused(ProjectRefusal.NameTaken,
					folder + " already is an BridaVan project. Open it instead, or choose another folder.");
			// The demo's devices file is written through the project's devices service; without one the
			// template would half-apply, so a host without it offers the blank template instead.
			if (template == ProjectTemplateKind.Demo && _devices is null)
				throw ProjectOperationException.Refused(ProjectRefusal.NotFound,
					"The First steps template needs the devices of a project, which this host does not keep. Use the blank template.");
			// Only folder access denials turn into the explained refusal; other failures propagate
			// as they are.
			Explained(() =>
			{
				CreateFolder(folder);
				Apply(folder, template);
			});
			// Outside the file window: the devices file goes through the project's ProjectDevices service.
			if (template == ProjectTemplateKind.Demo && _devices is not null)
				await _devices.SeedTemplateAsync(BridaVan.Persistence.ProjectRoot.Of(folder));
			// The project is added to the recents list only after every write has succeeded, so a
			// failed create leaves the list unchanged.
			await _recents.AddAsync(folder);
			return folder;
		}

		/// <summary>
		/// Opens the project at <paramref name="path"/> — an absolute path only. A folder that is no project yet
		/// is set up only when <paramref name="setUp"/> confirms it; otherwise the open is refused, asking for
		/// that confirmation.
		/// </summary>
		/// <returns>The absolute path that was opened.</returns>
		public async Task<string> OpenAsync(string path, bool setUp)
		{
			// Existing refuses a relative path or a missing folder before any setup is attempted.
			var folder = Existing(path);
			if (NeedsSetUp(folder))
			{
				if (!setUp)
					throw ProjectOperationException.Refused(ProjectRefusal.ConfirmationRequired,
						folder + " is no BridaVan project yet. Ask the user whether BridaVan may set it up, then open it again with their yes.");
				Explained(() => SetUp(folder));
			}
			await _recents.AddAsync(folder);
			return folder;
		}

		/// <summary>
		/// The folder an agent named, accepted only when it is an absolute path: project references never
		/// resolve relative to wherever the process runs.
		/// </summary>
		public static string Existing(string path)
		{
			// Only a fully qualified path gets the access check; a relative one goes straight to
			// ProjectFolders.Existing, which refuses it.
			if (System.IO.Path.IsPathFullyQualified(path))
				Explained(() => FolderAccess.EnsureAccessible(path));
			return ProjectFolders.Existing(path).Path;
		}

		/// <summary>Whether <paramref name="folder"/> has no project in it yet — the condition an opening path confirms before scaffolding.</summary>
		public static bool NeedsSetUp(string folder) => !ProjectScaffold.IsProject(folder);

		/// <summary>
		/// Creates <paramref name="path"/> on disk, translating a filesystem denial into an explained
		/// <see cref="ProjectRefusal.AccessDenied"/> refusal — creating is where folder access is first required, so the
		/// person gets the protected-folder guidance rather than a raw .NET UnauthorizedAccessException naming no folder.
		/// </summary>
		public static void CreateFolder(string path)
		{
			try { System.IO.Directory.CreateDirectory(path); }
			catch (System.Exception ex) when (FolderAccess.IsDenied(ex))
			{
				// The refusal names the parent folder, which is the one that needs access granted
				// when the new folder cannot be made.
				throw ProjectOperationException.AccessDenied(System.IO.Path.GetDirectoryName(path) ?? path, ex);
			}
		}

		/// <summary>
		/// Materializes <paramref name="template"/> in an existing folder.
		/// </summary>
		public static void Apply(string path, ProjectTemplateKind template)
		{
			if (template == ProjectTemplateKind.Demo)
			{
				Write(path, ProjectScaffold.ApplyDemo, "the demo project");
				// The devices file is NOT here: it goes through the project's devices service (SeedTemplateAsync).
				return;
			}
			Write(path, ProjectScaffold.Apply, "the project template");
		}

		/// <summary>Materializes only the platform-owned skeleton — the files an agent needs to run, regardless of template.</summary>
		public static void SetUp(string path) => Write(path, ProjectScaffold.ApplySkeleton, "the project files");

		/// <summary>
		/// The one wrapping for the project scaffolding's writes: a missing path or folder is refused, a denied folder
		/// is reported through <see cref="FolderAccess"/>'s access refusal, and any other failure as a
		/// <see cref="ProjectOperationException"/> naming what couldn't be written.
		/// </summary>
		private static void Write(string path, Action<string> write, string what)
		{
			if (string.IsNullOrWhiteSpace(path)) throw new ProjectOperationException("Path is required.");
			// Access is checked before existence, so a protected folder is reported as denied
			// rather than as not found.
			FolderAccess.EnsureAccessible(path);
			if (!System.IO.Directory.Exists(path))
				throw new ProjectOperationException("Folder not found: " + path);
			try
			{
				write(path);
			}
			catch (System.Exception ex) when (ex is not ProjectOperationException && FolderAccess.IsDenied(ex))
			{
				// A folder the system keeps closed to apps (macOS privacy protection): go back for access, not the raw message.
				throw ProjectOperationException.AccessDenied(path, ex);
			}
			catch (System.Exception ex) when (ex is not ProjectOperationException)
			{
				// The original exception is not attached; only its message survives in the text.
				throw new ProjectOperationException($"Couldn't write {what} to '{path}': {ex.Message}");
			}
		}

		/// <summary>A create path must be absolute: relative folders would silently build new
		/// trees under whatever the process's working directory happens to be.</summary>
		private static string Absolute(string path)
		{
			if (!System.IO.Path.IsPathFullyQualified(path))
				throw ProjectOperationException.Refused(ProjectRefusal.NotFound,
					"'" + path + "' is no absolute folder path. Name the new project's folder by its full path.");
			// GetFullPath removes "." and ".." segments before the separator is trimmed.
			return System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));
		}

		/// <summary>A denied folder turns into the refusal that tells the person what to grant, so the agent reports it
		/// instead of retrying.</summary>
		private static void Explained(System.Action action)
		{
			try { action(); }
			catch (ProjectOperationException ex) when (ex.IsAccessDenied)
			{
				throw ProjectOperationException.Refused(ProjectRefusal.AccessDenied,
					"The system keeps " + ex.Folder + " closed to BridaVan. On macOS, allow the app that runs bridavan mcp (your terminal or AI client) under System Settings → Privacy & Security → Files and Folders, or choose another folder.", ex);
			}
		}
	}
}

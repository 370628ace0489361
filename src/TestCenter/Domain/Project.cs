using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Shared.IO;

namespace BridaVan.TestCenter.Domain
{
	/// <summary>
	/// The tree's root node: it owns the on-disk folder, remembers its name, and watches that folder for
	/// changes so the tree stays current. Carries no UI state — pure listing and file-system operations.
	/// </summary>
	public sealed class Project : Folder, System.IDisposable
	{
		/// <summary>
		/// The folders the tree hides: version-control metadata, Python caches and package folders are not
		/// part of what a person works with in the project.
		/// </summary>
		private static readonly System.Collections.Generic.HashSet<string> HiddenDirectories = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { ".git", // live Git objects
			"__pycache__", // Python bytecode cache from running .py files
			"node_modules", ".venv", };

		// Quiet window after a file-system event before we reload. Coalesces the burst Git/checkout
		// produces (one event per touched entry) into a single refresh instead of one per event.
		private const int WatcherDebounceMs = 200;

		// How long Dispose waits for a timer callback mid-flight to finish before tearing the watcher down — avoids the
		// IOException and the orphan refresh that otherwise land after the caller has moved on.
		private static readonly System.TimeSpan DisposeDrainTimeout = System.TimeSpan.FromSeconds(2);

		private readonly string _fullPath;
		private readonly string _name;
		// Relative subfolder holding this project's tests: read from the project's config file on open,
		// defaults to "tests" when absent.
		private string _testsPath =
			"tests";
		private System.IO.FileSystemWatcher _watcher = null;
		private System.Threading.Timer _debounceTimer = null;

		// Managed thread id of the timer callback while it runs on the pool thread, 0 otherwise. Dispose reads it to detect
		// a self-drain — a callback body reaching Dispose on the very thread being drained — where waiting would hang on
		// the thread it runs on and can never finish; such a caller simply lets the callback return unguarded.
		private volatile int _debounceThreadId = 0;

		/// <summary>
		/// The root node passes an empty relative path and no parent, so Find and JoinRelative
		/// treat "" as the project itself.
		/// </summary>
		private Project(string fullPath) : base(string.Empty, null)
		{
			// Normalized once here; GetFullPathOf compares every resolved path against this exact
			// string, so it must stay canonical.
			_fullPath = System.IO.Path.GetFullPath(fullPath);
			// Separators are trimmed first because GetFileName of "c:\proj\" would return an empty
			// name.
			_name = System.IO.Path.GetFileName(_fullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar,
				System.IO.Path.AltDirectorySeparatorChar));
		}

		public override Project? Root => this;
		public override string Name => _name;

		/// <summary>
		/// The folder holding the project's tests (`&lt;project&gt;/tests`). Resolved by path from
		/// <see cref="TestsPath"/> each time it's read.
		/// </summary>
		public Folder Tests => (Folder)Find(_testsPath)!;

		/// <summary>
		/// The relative path of this project's tests folder. Read from `bridavan.json` on open, defaulting to
		/// `"tests"`.
		/// </summary>
		public string TestsPath => _testsPath;

		/// <summary>
		/// The project's `<c>plans</c>` folder by convention, or null when it does not exist.
		/// </summary>
		public Folder? Plans => Find("plans") as Folder;

		/// <summary>
		/// The project's `<c>procedures</c>` folder by convention, or null when it does not exist.
		/// </summary>
		public Folder? Procedures => Find("procedures") as Folder;

		/// <summary>
		/// The project's `<c>utils/custom_tools</c>` folder by convention, or null when it does not exist.
		/// </summary>
		public Folder? CustomTools => Find("utils/custom_tools") as Folder;

		/// <summary>
		/// Opens the project rooted at <paramref name="fullPath"/>: reads its tests folder from the config and
		/// builds the initial tree. Resolved and enumerated OFF the UI thread, so by the time callers see a
		/// <see cref="Project"/> its tree is already populated.
		/// </summary>
		public static Task<Project> LoadAsync(string fullPath, CancellationToken cancellationToken = default)
			=> LoadAsync(fullPath, watch: true, cancellationToken);

		/// <summary>
		/// Like the two-arg overload but lets the caller skip arming the file watcher — used in tests so an
		/// enumeration snapshot stays stable while the test fixture is mutated under it.
		/// </summary>
		public static Task<Project> LoadAsync(string fullPath, bool watch, CancellationToken cancellationToken = default)
		{
			// Both checks run on the calling thread so a bad path throws synchronously rather than
			// inside the returned task.
			if (string.IsNullOrWhiteSpace(fullPath)) throw new ProjectOperationException("Path is required.");
			if (!System.IO.Directory.Exists(fullPath)) throw new ProjectOperationException("Folder not found: " + fullPath);
			return Task.Run(() =>
			{
				var project = new Project(fullPath);
				// Config failures become a ProjectOperationException naming the project path; a
				// missing tests folder is created so the Tests property can cast Find's result
				// without a null check.
				WrapIO("Couldn't open project at '" + fullPath + "'.", () =>
				{
					// The tests folder, read from the project's config (creating it on first open; default "tests").
					project._testsPath = ProjectConfig.ReadTestsPath(project._fullPath);
					// The config stores '/' separators; they are swapped for the platform
					// separator before touching disk.
					System.IO.Directory.CreateDirectory(System.IO.Path.Combine(project._fullPath,
						project._testsPath.Replace('/', System.IO.Path.DirectorySeparatorChar)));
				});
				// The tree is populated before the watcher starts, so callers never see an empty
				// project and early events only trigger a redundant refresh.
				project.RefreshSync();
				if (watch) project.StartWatcher();
				return project;
			}, cancellationToken);
		}

		/// <summary>
		/// Re-enumerates the on-disk tree off the UI thread and raises <see cref="Node.Changed"/> when the
		/// snapshot is in hand — callers who want to wait for the tree shape reflect their mutation await this
		/// before reading.
		/// </summary>
		public Task RefreshAsync(CancellationToken cancellationToken = default)
			=> Task.Run(RefreshSync, cancellationToken);

		// The blocking work behind LoadAsync/RefreshAsync.
		private void RefreshSync()
		{
			// The whole child list is replaced in one assignment, so readers see either the old
			// tree or the new one, never a half-built list.
			Nodes = BuildChildren(_fullPath, this, string.Empty);
			RaiseChanged();
		}

		/// <summary>
		/// The children of the directory <paramref name="dirFullPath"/> (whose project-relative path is
		/// <paramref name="parentRelativePath"/>), recursively: folders first, sorted by name (case-insensitive,
		/// ordinal), then files ranked by kind and then by name. Hidden entries (see <see cref="HiddenDirectories"/>
		/// and <see cref="IsHiddenFile"/>) are skipped — no `.pyc` cache, no `.DS_Store` litter, no drafts and no
		/// temporary files. A missing directory yields an empty list.
		/// </summary>
		private static System.Collections.Generic.IReadOnlyList<Node> BuildChildren(string dirFullPath, Folder parent, string parentRelativePath)
		{
			var dir = new System.IO.DirectoryInfo(dirFullPath);
			if (!dir.Exists) return System.Array.Empty<Node>();

			var nodes = new System.Collections.Generic.List<Node>();
			// Folders are sorted before the hidden filter runs; filtering does not change the
			// order, only drops entries.
			var folders = dir.EnumerateDirectories()
				.OrderBy(d => d.Name, System.StringComparer.OrdinalIgnoreCase);
			foreach (var sub in folders)
			{
				if (IsHiddenDirectory(sub.Name)) continue;
				var subRelative = Combine(parentRelativePath, sub.Name);
				var folder = new Folder(subRelative, parent);
				// Recursion passes the new folder as parent so each descendant's Parent chain
				// reaches this project.
				folder.Nodes = BuildChildren(sub.FullName, folder, subRelative);
				nodes.Add(folder);
			}

			// Files sort by kind rank first, then name; for example a rank-0 "z.py" comes before a
			// rank-1 "a.txt".
			var files = dir.EnumerateFiles()
				.OrderBy(f => TreeOrder.FileRank(f.Name))
				.ThenBy(f => f.Name, System.StringComparer.OrdinalIgnoreCase)
				.Select(f => f.Name)
				.Where(name => !IsHiddenFile(name));
			foreach (var fileName in files)
			{
				// Files get the same '/'-joined relative path as folders, e.g.
				// "tests/login/case.py".
				nodes.Add(new File(Combine(parentRelativePath, fileName), parent));
			}
			return nodes;
		}

		private static bool IsHiddenDirectory(string name) =>
			HiddenDirectories.Contains(name) || AtomicFile.IsTempPath(name);
		private static bool IsHiddenFile(string name) =>
			name.EndsWith(".pyc", System.StringComparison.OrdinalIgnoreCase) || // Python cache — would confuse the script runner, so hide it from the tree
			string.Equals(name, ".DS_Store", System.StringComparison.OrdinalIgnoreCase) || // macOS Finder metadata — pure noise
			File.IsDraftName(name) ||
			AtomicFile.IsTempPath(name);

		/// <summary>
		/// Relative paths always use '/', whatever the platform separator.
		/// </summary>
		private static string Combine(string parentRelativePath, string name) =>
			string.IsNullOrEmpty(parentRelativePath) ? name : parentRelativePath + "/" + name;

		/// <summary>
		/// Full path of a project-relative path under this project. Refuses a path that resolves outside the
		/// project root.
		/// </summary>
		internal string GetFullPathOf(string relativePath)
		{
			var path = Node.NormalizePath(relativePath);
			var full = string.IsNullOrEmpty(path)
				? _fullPath
				: System.IO.Path.GetFullPath(System.IO.Path.Combine(_fullPath, path.Replace('/', System.IO.Path.DirectorySeparatorChar)));
			// The separator is appended so a sibling such as "c:\proj2" does not pass a prefix
			// check against "c:\proj".
			var rootPrefix = _fullPath.EndsWith(System.IO.Path.DirectorySeparatorChar)
				? _fullPath
				: _fullPath + System.IO.Path.DirectorySeparatorChar;
			// Comparison ignores case, so on a case-sensitive file system a differently cased
			// sibling path would also be accepted.
			if (!string.Equals(full, _fullPath, System.StringComparison.OrdinalIgnoreCase) &&
			    !full.StartsWith(rootPrefix, System.StringComparison.OrdinalIgnoreCase))
				throw new System.InvalidOperationException("Path escapes the project root.");
			return full;
		}

		// --- File operations on the tree -------------------------------------------------------

		/// <summary>
		/// Creates a file named <paramref name="name"/> directly under <paramref name="parent"/> with
		/// <paramref name="initialContent"/>. Fails if an entry with that name already exists, or on disk errors.
		/// </summary>
		internal async System.Threading.Tasks.Task<File> CreateFileInAsync(Folder parent, string name, string? initialContent, System.Threading.CancellationToken cancellationToken)
		{
			ValidateName(name);
			var newFull = System.IO.Path.Combine(parent.FullPath, name);
			// Both a folder and a file block the name, since one name cannot hold both on disk.
			if (System.IO.Directory.Exists(newFull) || System.IO.File.Exists(newFull))
				throw new ProjectOperationException("An entry named '" + name + "' already exists here.");
			await WrapIOAsync("Couldn't create file '" + name + "'.",
				() => AtomicFile.WriteAllTextAsync(newFull, initialContent ?? string.Empty, cancellationToken));
			// The awaited refresh is what makes the following Find succeed; without it the new
			// file would not be in Nodes yet.
			await RefreshAsync(cancellationToken);
			return (File)Find(JoinRelative(parent.RelativePath, name))!; // provably present
		}

		/// <summary>
		/// Creates a folder named <paramref name="name"/> directly under <paramref name="parent"/>.
		/// Fails if an entry with that name already exists, or on disk errors.
		/// </summary>
		internal async System.Threading.Tasks.Task<Folder> CreateFolderInAsync(Folder parent, string name, CancellationToken cancellationToken)
		{
			ValidateName(name);
			var newFull = System.IO.Path.Combine(parent.FullPath, name);
			if (System.IO.Directory.Exists(newFull) || System.IO.File.Exists(newFull))
				throw new ProjectOperationException("An entry named '" + name + "' already exists here.");
			// Directory.CreateDirectory does not fail on an existing folder, so the existence
			// check above is the only duplicate guard.
			WrapIO("Couldn't create folder '" + name + "'.", () => System.IO.Directory.CreateDirectory(newFull));
			await RefreshAsync(cancellationToken);
			return (Folder)Find(JoinRelative(parent.RelativePath, name))!; // direct-child Folder — provably present
		}

		/// <summary>Deletes <paramref name="node"/> from the app through the project file store.
		/// Refuses (InvalidOperationException) to delete the project root itself — deleting that would mean deleting
		/// the project, which is out of scope for the tree's Delete gesture.</summary>
		internal async System.Threading.Tasks.Task DeleteNodeAsync(Node node, CancellationToken cancellationToken)
		{
			if (node is Project) throw new System.InvalidOperationException("Refusing to delete the project root.");
			// Deletion goes through the shared file store rather than Directory.Delete, so the
			// store decides how the entry leaves the app.
			await ProjectFileStore.DeleteFromAppAsync(BridaVan.Persistence.ProjectRoot.Of(_fullPath), node.RelativePath, cancellationToken);
			await RefreshAsync(cancellationToken);
		}

		/// <summary>Renames <paramref name="node"/> in place to <paramref name="newName"/> (its full name
		/// in its existing parent). Fails if an entry with that name already exists in the parent, or on disk errors.</summary>
		internal async System.Threading.Tasks.Task RenameNodeAsync(Node node, string newName, CancellationToken cancellationToken)
		{
			ValidateName(newName);
			if (node is Project) throw new System.InvalidOperationException("Refusing to rename the project root.");
			var oldFull = node.FullPath;
			var parentDir = System.IO.Path.GetDirectoryName(oldFull) ?? throw new System.InvalidOperationException("Detached path.");
			var newFull = System.IO.Path.Combine(parentDir, newName);
			// A case-only rename compares equal and returns without touching the disk, so
			// "Test.py" to "test.py" is a no-op.
			if (string.Equals(oldFull, newFull, System.StringComparison.OrdinalIgnoreCase)) return;
			if (System.IO.Directory.Exists(newFull) || System.IO.File.Exists(newFull))
				throw new ProjectOperationException("An entry named '" + newName + "' already exists here.");
			WrapIO($"Couldn't rename '{node.Name}' to '{newName}'.", () =>
			{
				// A folder is checked before a file because a path can only be one of them; if
				// neither exists the node is stale.
				if (System.IO.Directory.Exists(oldFull)) System.IO.Directory.Move(oldFull, newFull);
				else if (System.IO.File.Exists(oldFull)) MoveFileWithDraft(oldFull, newFull);
				else throw new ProjectOperationException("Path not found: " + node.RelativePath);
			});
			await RefreshAsync(cancellationToken);
		}

		/// <summary>Moves <paramref name="node"/> into <paramref name="target"/>, keeping its name.
		/// Fails if <paramref name="target"/> is the node itself or a descendant of it, or on disk errors.</summary>
		internal async System.Threading.Tasks.Task MoveNodeAsync(Node node, Folder target, CancellationToken cancellationToken)
		{
			if (node is Project) throw new System.InvalidOperationException("Refusing to move the project root.");
			var oldFull = node.FullPath;
			var name = System.IO.Path.GetFileName(oldFull);
			var newFull = System.IO.Path.Combine(target.FullPath, name);
			// Moving into the current parent returns early before the existence check, which would
			// otherwise refuse the node's own name.
			if (string.Equals(oldFull, newFull, System.StringComparison.OrdinalIgnoreCase)) return; // same place
			// The trailing separator stops "a" from being treated as an ancestor of sibling "ab";
			// moving "a" into "a/b" is refused.
			if (System.IO.Directory.Exists(oldFull) &&
			    newFull.StartsWith(oldFull.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase))
				throw new ProjectOperationException("Can't move a folder into itself.");
			if (System.IO.Directory.Exists(newFull) || System.IO.File.Exists(newFull))
				throw new ProjectOperationException("An entry named '" + name + "' already exists at the destination.");
			WrapIO("Couldn't move '" + name + "'.", () =>
			{
				if (System.IO.Directory.Exists(oldFull)) System.IO.Directory.Move(oldFull, newFull);
				else if (System.IO.File.Exists(oldFull)) MoveFileWithDraft(oldFull, newFull);
				else throw new ProjectOperationException("Path not found: " + node.RelativePath);
			});
			await RefreshAsync(cancellationToken);
		}

		// The draft beside a file goes with it, so its unsaved edits stay the file's.
		private static void MoveFileWithDraft(string oldFull, string newFull)
		{
			System.IO.File.Move(oldFull, newFull);
			if (System.IO.File.Exists(oldFull + File.DraftSuffix)) System.IO.File.Move(oldFull + File.DraftSuffix, newFull + File.DraftSuffix, true);
		}

		// Duplicate a node inside its own parent folder. Delegates to CopyNodeAsync with the parent.
		internal System.Threading.Tasks.Task<Node> DuplicateNodeAsync(Node node, string newName, CancellationToken cancellationToken)
		{
			if (node is Project) throw new System.InvalidOperationException("Refusing to duplicate the project root.");
			// Only the root lacks a parent, and it was refused on the previous line.
			var parent = node.Parent ?? throw new System.InvalidOperationException("Detached path."); // non-project node always has a parent
			return CopyNodeAsync(node, parent, newName, cancellationToken);
		}

		// Copy a node — a file or a folder (recursively) — INTO `target` under `newName`, leaving the original untouched.
		internal async System.Threading.Tasks.Task<Node> CopyNodeAsync(Node node, Folder target, string newName, System.Threading.CancellationToken cancellationToken)
		{
			ValidateName(newName);
			if (node is Project) throw new System.InvalidOperationException("Refusing to copy the project root.");
			var oldFull = node.FullPath;
			var newFull = System.IO.Path.Combine(target.FullPath, newName);
			// Without this guard, copying "a" into "a/b" would recurse into the copy as it is
			// being written.
			if (System.IO.Directory.Exists(oldFull) &&
			    newFull.StartsWith(oldFull.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase))
				throw new ProjectOperationException("Can't copy a folder into itself.");
			if (System.IO.Directory.Exists(newFull) || System.IO.File.Exists(newFull))
				throw new ProjectOperationException("An entry named '" + newName + "' already exists at the destination.");
			WrapIO("Couldn't copy '" + node.Name + "'.", () =>
			{
				// Hidden files and folders are left out of folder copies, matching what the tree
				// shows.
				if (System.IO.Directory.Exists(oldFull)) CopyDirectory(oldFull, newFull);
				else if (System.IO.File.Exists(oldFull)) System.IO.File.Copy(oldFull, newFull);
				else throw new ProjectOperationException("Path not found: " + node.RelativePath);
			});
			await RefreshAsync(cancellationToken);
			// Unlike create, a copy may target any folder, so a missing result is reported rather
			// than assumed present.
			return Find(JoinRelative(target.RelativePath, newName)) ?? throw new System.InvalidOperationException("Copied entry not found after refresh.");
		}

		/// <summary>Recursively copies folder contents from <paramref name="src"/> to <paramref name="dst"/> (created if absent), skipping hidden entries.</summary>
		private static void CopyDirectory(string src, string dst)
		{
			// Files go first, then subfolders, each created by the recursive call.
			System.IO.Directory.CreateDirectory(dst);
			foreach (var f in System.IO.Directory.EnumerateFiles(src))
			{
				var name = System.IO.Path.GetFileName(f);
				if (!IsHiddenFile(name)) System.IO.File.Copy(f, System.IO.Path.Combine(dst, name));
			}
			foreach (var d in System.IO.Directory.EnumerateDirectories(src))
			{
				var name = System.IO.Path.GetFileName(d);
				if (!IsHiddenDirectory(name)) CopyDirectory(d, System.IO.Path.Combine(dst, name));
			}
		}

		/// <summary>Rejects an empty/invalid name (path separators, invalid chars) with a <see cref="ProjectOperationException"/>.</summary>
		private static void ValidateName(string name)
		{
			if (string.IsNullOrWhiteSpace(name)) throw new ProjectOperationException("Name is required.");
			// Invalid file-name characters include path separators, so a name can never reach into
			// another folder.
			if (name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
				throw new ProjectOperationException("Name contains invalid characters.");
			// "." and ".." pass the character check but would resolve to the parent or the same
			// folder.
			if (name == "." || name == "..") throw new ProjectOperationException("Reserved name.");
		}

		/// <summary>Joins a project-relative parent path ("" for the root) with a name.</summary>
		private static string JoinRelative(string parent, string name)
		{
			var norm = Node.NormalizePath(parent);
			return string.IsNullOrEmpty(norm) ? name : norm + "/" + name;
		}

		/// <summary>Runs <paramref name="action"/>, turning an I/O or access failure into a <see cref="ProjectOperationException"/> carrying <paramref name="contextMessage"/>.</summary>
		internal static void WrapIO(string contextMessage, System.Action action)
		{
			// A ProjectOperationException is rethrown unchanged so an inner, more specific message
			// is not wrapped twice.
			try { action(); }
			catch (ProjectOperationException) { throw; }
			catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
			{
				throw new ProjectOperationException(contextMessage, ex);
			}
		}

		/// <summary>The asynchronous form of <see cref="WrapIO"/>.</summary>
		internal static async Task WrapIOAsync(string contextMessage, System.Func<Task> action)
		{
			try { await action(); }
			catch (ProjectOperationException) { throw; }
			catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
			{
				throw new ProjectOperationException(contextMessage, ex);
			}
		}

		/// <summary>The asynchronous form of <see cref="WrapIO"/> for an operation with a result.</summary>
		internal static async Task<T> WrapIOAsync<T>(string contextMessage, System.Func<Task<T>> action)
		{
			try { return await action(); }
			catch (ProjectOperationException) { throw; }
			catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
			{
				throw new ProjectOperationException(contextMessage, ex);
			}
		}

		// --- File-system watcher ---------------------------------------------------------------

		private void StartWatcher()
		{
			// A project folder removed since it was opened gets no watcher; a later restart after
			// an error goes through the same check.
			if (!System.IO.Directory.Exists(_fullPath)) return;
			// Watcher and timer are created only once; a restart after an error reuses them and
			// only re-enables events.
			if (_watcher is null)
			{
				_watcher = new System.IO.FileSystemWatcher(_fullPath)
				{
					IncludeSubdirectories = true,
					NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName |
								   System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite,
				};
				// One handler serves all four kinds because each one only restarts the debounce.
				_watcher.Created += OnFileSystemEvent;
				_watcher.Deleted += OnFileSystemEvent;
				_watcher.Renamed += OnFileSystemEvent;
				_watcher.Changed += OnFileSystemEvent;
				_watcher.Error += OnWatcherError;
			}
			if (_debounceTimer is null)
			{
				// Timer callback → debounced refresh, run on a thread-pool thread.
				void Cb(object? _)
				{
					// Recorded FIRST, on this pool thread: a Dispose reached from inside the refresh reads it and skips
					// the drain rather than wait on itself forever.
					_debounceThreadId = System.Environment.CurrentManagedThreadId;
					try
					{
						RefreshSync();
					}
					catch (System.IO.IOException) { /* file system race — next event will retry */ }
					catch (System.Exception ex) when (BridaVan.Shared.Boundary.Tolerates(ex)) { /* swallow — tree keeps last good state */ }
					finally { _debounceThreadId = 0; }
				}
				// Created disarmed; only a file-system event arms it.
				_debounceTimer = new System.Threading.Timer(Cb, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
			}
			// Reached on every start, so a restart after StopWatcher resumes events.
			_watcher.EnableRaisingEvents = true;
		}

		private void StopWatcher()
		{
			if (_watcher is not null) _watcher.EnableRaisingEvents = false;
			// Disarming the timer cancels a pending refresh but does not stop a callback that is
			// already running.
			_debounceTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
		}

		private void OnFileSystemEvent(object sender, System.IO.FileSystemEventArgs e)
		{
			// Skip events for paths inside .git — those flood the tree during checkouts and are not interesting.
			if (IsUnderGitDir(e.FullPath)) return;
			// Atomic writes (AtomicFile) materialize temporary files on disk; the settled written file produces
			// its own event.
			if (AtomicFile.IsTempPath(e.FullPath)) return;
			// Cheap: arm the debounce timer. Each subsequent event pushes the deadline out, so a checkout
			// that creates 100 files triggers exactly one RefreshSync once the burst settles.
			_debounceTimer?.Change(WatcherDebounceMs, System.Threading.Timeout.Infinite);
		}

		private bool IsUnderGitDir(string fullPath)
		{
			var gitDir = System.IO.Path.Combine(_fullPath, ".git");
			// The exact-path comparison also catches events for the .git folder itself, which has
			// no trailing separator.
			return fullPath.StartsWith(gitDir + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase)
				|| string.Equals(fullPath, gitDir, System.StringComparison.OrdinalIgnoreCase);
		}

		private void OnWatcherError(object sender, System.IO.ErrorEventArgs e)
		{
			// Buffer overflow or terminal failure — stop, refresh once, restart so we don't loop on a broken watcher.
			StopWatcher();
			// If the root folder is gone, the watcher stays stopped and the tree keeps its last
			// state.
			if (!System.IO.Directory.Exists(_fullPath)) return;
			try
			{
				// The refresh runs before the restart, so events lost in the overflow are covered
				// by a full re-read.
				RefreshSync();
				StartWatcher();
			}
			catch (System.Exception ex) when (BridaVan.Shared.Boundary.Tolerates(ex)) { /* swallow — tree keeps last good state */ }
		}

		public void Dispose()
		{
			StopWatcher();
			// The watcher is disposed before the timer so no new event can re-arm the timer while
			// it is being drained.
			_watcher?.Dispose();
			_watcher = null;

			// Drain the timer callback rather than racing past Dispose while it's still in flight. Without this, a callback
			// queued just before StopWatcher runs RefreshSync after we return. Dispose(WaitHandle) signals when every
			// outstanding callback has completed.
			var timer = _debounceTimer;
			if (timer is not null)
			{
				// A self-drain — reached from inside the refresh — must NOT wait: it would be waiting on the very thread
				// it runs on, forever. Tear the timer down and let the callback return.
				if (_debounceThreadId == System.Environment.CurrentManagedThreadId)
				{
					timer.Dispose();
				}
				else
				{
					using var drained = new System.Threading.ManualResetEvent(false);
					// Dispose(WaitHandle) returns false when the timer is already disposed, and
					// the handle is then never signalled; the wait is capped so Dispose cannot
					// block indefinitely.
					if (timer.Dispose(drained)) _ = drained.WaitOne(DisposeDrainTimeout);
				}
			}
			// Cleared last so that OnFileSystemEvent's null-conditional call finds no timer once
			// disposal is done.
			_debounceTimer = null;
		}
	}
}

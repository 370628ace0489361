namespace BridaVan.TestCenter.Domain
{
	/// <summary>
	/// Resolving project folders by path. A project path is absolute; a relative name is refused.
	/// </summary>
	public static class ProjectFolders
	{
		/// <summary>Resolves a project path that must already exist, refusing a path that isn't absolute or names no folder.</summary>
		public static BridaVan.Persistence.ProjectRoot Existing(string path)
		{
			BridaVan.Persistence.ProjectRoot folder;
			// ProjectRoot.Of signals a bad path with ArgumentException, which is turned into a
			// NotFound refusal.
			try { folder = BridaVan.Persistence.ProjectRoot.Of(path); }
			catch (System.ArgumentException)
			{
				throw ProjectOperationException.Refused(ProjectRefusal.NotFound, "'" + path + "' is no absolute path of a project folder. List the projects to see theirs.");
			}
			if (!System.IO.Directory.Exists(folder.Path))
				throw ProjectOperationException.Refused(ProjectRefusal.NotFound, "There is no project folder at " + folder.Path + ". List the projects to see theirs.");
			return folder;
		}
	}
}

namespace BridaVan.Shared;

/// <summary>
/// The folder of the project open in this process, shared by the services that follow it (project settings, runtime
/// storage, devices); null while no project is open.
/// </summary>
public sealed class ProjectRootTracker
{
    private readonly object _gate = new();

    /// <summary>The open project's folder, or null.</summary>
    public string? Current { get; private set; }

    /// <summary>Raised with the new folder (or null) whenever it changes.</summary>
    public event Action<string?>? Changed;

    /// <summary>Follows a project being opened (its folder) or closed (null); setting the same folder again raises nothing.</summary>
    public void Set(string? root)
    {
        lock (_gate)
        {
            if (string.Equals(Current, root, StringComparison.Ordinal))
            {
                return;
            }

            Current = root;
        }

        Changed?.Invoke(root);
    }
}

namespace BridaVan.TestCenter.Services;

/// <summary>Opens a file or folder with the app the desktop's system opens it with (Finder, Explorer, …).</summary>
public interface IShellLauncher
{
    void OpenWithDefaultApp(string fullPath);
}

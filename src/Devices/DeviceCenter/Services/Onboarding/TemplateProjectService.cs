using BridaVan.Devices.Declarations;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.Services;
using BridaVan.Shared.Onboarding;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;

namespace BridaVan.Devices.DeviceCenter.Services.Onboarding;

/// <summary>
/// Seeds a fresh folder with a runnable demo — devices and examples for the picked platforms — and creates the project there,
/// so the first success doesn't depend on the user wiring docs and device ids themselves.
/// </summary>
public sealed class TemplateProjectService
{
    private readonly ProjectManager _projects;
    private readonly OnboardingJourney _journey;
    private readonly MaterializationService? _provisioning;
    private readonly DevicesFile? _devicesFile;

    /// <summary>
    /// The folder name the create dialog offers by default.
    /// </summary>
    public const string DemoFolderName = "BridaVan demo project";

    /// <summary>
    /// The fallback folder name under the user profile when the shell doesn't return a rooted Documents folder.
    /// </summary>
    private const string DocumentsFolderName = "Documents";

    public TemplateProjectService(
        ProjectManager projects,
        OnboardingJourney journey,
        MaterializationService? provisioning = null,
        DevicesFile? devicesFile = null)
    {
        _projects = projects;
        _journey = journey;
        _provisioning = provisioning;
        _devicesFile = devicesFile;
    }

    /// <summary>
    /// Best free demo folder under the user's Documents: the default name, then " 2", " 3"… while a folder
    /// with that name already holds something.
    /// </summary>
    public static string DefaultDemoFolder(string? documents = null)
    {
        if (string.IsNullOrEmpty(documents))
        {
            documents = DocumentsFolder();
        }

        string folder = Path.Combine(documents, DemoFolderName);
        // An existing but empty folder is reused; only a folder holding entries moves to the next
        // suffix, e.g. "BridaVan demo project 2".
        for (int suffix = 2; Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any(); suffix++)
        {
            folder = Path.Combine(documents, $"{DemoFolderName} {suffix}");
        }

        return folder;
    }

    /// <summary>
    /// The user's real Documents folder ("MyDocuments"): redirects are resolved by the shell, so the localized
    /// folder name is never guessed. Falls back to "Documents" under the user profile when the SpecialFolder
    /// query doesn't come back rooted.
    /// </summary>
    internal static string DocumentsFolder()
    {
        string folder = Environment.GetFolderPath(
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolderOption.DoNotVerify);

        return Path.IsPathRooted(folder)
            ? folder
            : Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile,
                    Environment.SpecialFolderOption.DoNotVerify),
                DocumentsFolderName);
    }

    /// <summary>
    /// Creates the demo in a fresh folder under Documents and returns its path.
    /// </summary>
    public async Task<string> CreateDemoAsync(CancellationToken cancellationToken = default)
    {
        string folder = DefaultDemoFolder();
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (FolderAccess.IsDenied(ex))
        {
            // Says which folder couldn't be written, rather than surfacing a detail-less error.
            throw ProjectOperationException.AccessDenied(Path.GetDirectoryName(folder) ?? folder, ex);
        }

        await CreateAsync(folder, cancellationToken);
        return folder;
    }

    /// <summary>
    /// Creates the demo in an existing folder: seeds its devices file, unless one exists, with the template devices for the picked
    /// targets and whatever provisioning suggests, then creates the demo project there.
    /// </summary>
    public async Task CreateAsync(string path, CancellationToken cancellationToken = default)
    {
        // Runs before any awaited work, so a folder that can't be reached fails before
        // provisioning is asked.
        FolderAccess.EnsureAccessible(path);
        IReadOnlyList<TestTarget> targets = await _journey.GetTestTargetsAsync();
        IReadOnlyList<DeviceProfile> provisioned = _provisioning is null
            ? []
            : await _provisioning.SuggestDefaultsAsync(cancellationToken);

        // A missing folder gets no devices file; the existing file is never overwritten.
        if (Directory.Exists(path))
        {
            (_devicesFile ?? new DevicesFile()).SeedIfMissing(path, TemplateDevices.Order(targets, provisioned));
        }

        await _projects.CreateDemoProjectAsync(path, cancellationToken);
    }
}

using BridaVan.Devices.Declarations.Drafts;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Persistence;
using BridaVan.Projects.Ports;
using BridaVan.TestCenter.Domain;
using static BridaVan.TestCenter.Domain.ProjectRefusal;


namespace BridaVan.Projects.Devices;


/// The live device list: read, add, change, remove, and the settings one device
/// is made from. The service owns the rule the command surface must not own:
/// that a remote VM of the BridaVan IDP is for BridaVan accounts only, whichever door
/// brought the call.
public sealed class ProjectDevices
{
    IDeviceProfiles Profiles;
    IUserAccount Account;

    private const string SignInRemedy = "bridavan login for bridavan mcp, or in BridaVan Desktop.";


    public ProjectDevices(IDeviceProfiles profiles, IUserAccount account)
    {
        Profiles = profiles;
        Account = account;
    }


    public Task<ProjectDeviceList> ListAsync(
        ProjectRoot root,
        CancellationToken cancellationToken = default) =>
        Profiles.ReadAsync(root, cancellationToken);


    public async Task<(DeviceEntry Device, Revision Revision)> GetAsync(
        ProjectRoot root,
        string id,
        CancellationToken cancellationToken = default)
    {
        var list = await Profiles.ReadAsync(root, cancellationToken).ConfigureAwait(false);
        return (Find(list, id), list.Revision);
    }


    /// Reads the revision after the write: the service returns the saved device,
    /// and the wire answers with the revision, which needs the file again.
    public async Task<(DeviceEntry Device, Revision Revision)> SaveAsync(
        ProjectRoot root,
        DeviceDraft draft,
        Revision expected,
        CancellationToken cancellationToken = default)
    {
        // Only the remote VM kind is checked against the account. Other kinds save whatever
        // account is signed in, or none at all.
        if (draft.Kind == DeviceDraftKind.RemoteVm)
            RequireBridaVanAccount();
        var saved = await Profiles.SaveAsync(root, draft, expected, cancellationToken)
            .ConfigureAwait(false);
        // The list is read a second time, so the revision returned is the one after the write.
        // Reusing the one passed in as expected would hand back a stale revision.
        var list = await Profiles.ReadAsync(root, cancellationToken).ConfigureAwait(false);
        return (saved, list.Revision);
    }


    /// Name the device and ask before deleting it. The library's bare Remove
    /// deletes without asking (it is its own interface's job to confirm); in
    /// chat that would be one step from gone.
    public async Task RemoveAsync(
        ProjectRoot root,
        string id,
        Func<string, CancellationToken, Task> confirm,
        CancellationToken cancellationToken = default)
    {
        var list = await Profiles.ReadAsync(root, cancellationToken).ConfigureAwait(false);
        var device = Find(list, id);
        // The confirm callback goes before the removal and is awaited first. If it throws or is
        // cancelled, nothing is removed, so a refusal has to surface as an exception.
        await confirm(
                $"Remove the device {device.Name} from the project {root.Path}? "
                + "The emulator or simulator itself stays.",
                cancellationToken)
            .ConfigureAwait(false);
        // This passes the id of the entry that was found, not the raw argument. The raw argument
        // may still have surrounding spaces that Find trimmed.
        await Profiles.RemoveAsync(root, device.Id, cancellationToken).ConfigureAwait(false);
    }


    /// The library's own Remove, without asking: the internal commands that
    /// name a device already approved by the consent tool that ran them.
    public Task RemoveAsync(
        ProjectRoot root,
        string id,
        CancellationToken cancellationToken = default) =>
        Profiles.RemoveAsync(root, id, cancellationToken);


    /// The catalog one kind offers and the settings one device of it takes.
    public Task<ProvisionOptions> OptionsAsync(
        string kind,
        CancellationToken cancellationToken = default) =>
        Profiles.OptionsAsync(KindOf(kind), cancellationToken);


    /// Seeds the project with the sample device template.
    public Task SeedTemplateAsync(ProjectRoot root, CancellationToken cancellationToken = default) =>
        Profiles.SeedTemplateAsync(root, cancellationToken);


    /// Parses the kind a command handed over, and refuses one it cannot make
    /// there: the delegating host draft is derived, never directed.
    public static DeviceDraftKind KindOf(string name)
    {
        // A name that parses but is not in Editable is refused the same way as an unknown name.
        // The message lists only the editable kinds.
        if (!DeviceDraftKinds.TryParse(name, out var kind)
            || !DeviceDraftKinds.Editable.Contains(kind))
        {
            throw new ArgumentException(
                $"The kind is {string.Join(", ", DeviceDraftKinds.Editable.Select(DeviceDraftKinds.Name))}, not '{name}'.");
        }
        return kind;
    }


    /// A remote VM of the BridaVan IDP is for BridaVan accounts, and only for them.
    private void RequireBridaVanAccount()
    {
        // Being signed in is not enough, because only the employee flag lets the call through.
        // SignedIn only chooses which message the refusal gives.
        if (Account.BridaVanEmployee)
            return;
        throw ProjectOperationException.Refused(
            NotSignedIn,
            Account.SignedIn
                ? "A remote VM of the BridaVan IDP is for BridaVan accounts only, and this account is no @bridavan.com "
                  + "one. Sign in with your BridaVan account: " + SignInRemedy
                : "A remote VM of the BridaVan IDP is for BridaVan accounts only, and no one is signed in. Sign in with "
                  + "your BridaVan account: " + SignInRemedy);
    }


    /// The entry with that id, or a refusal naming the ids there are.
    private static DeviceEntry Find(ProjectDeviceList list, string id)
    {
        // The id is trimmed before an ordinal equality check, so " a1 " finds "a1". Case still has
        // to match, and the error message quotes the id untrimmed.
        var device = list.Devices.FirstOrDefault(device => device.Id == id.Trim());
        if (device is null)
        {
            throw ProjectOperationException.Refused(
                NotFound,
                list.Devices.Count > 0
                    ? $"The project has no device '{id}'. It has {string.Join(", ", list.Devices.Select(device => device.Id))}."
                    : $"The project has no device '{id}'; it has none.");
        }
        return device;
    }
}

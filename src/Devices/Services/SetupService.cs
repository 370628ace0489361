using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Services;

/// <summary>
/// What a device stands on, and what is wrong with it.
///
/// First: what a device depends on, said again as the things a person can set
/// up — both what its factory needs and what its environment needs, each once.
///
/// Second: turning a missing tool into a sentence a person can do something
/// about.
/// </summary>
public sealed class SetupService : IDisposable
{
    private readonly IReadOnlyList<ISetup> _setups;
    private readonly IReadOnlyList<IDriverFactory> _factories;
    private readonly IReadOnlyDictionary<string, IProvisioner> _provisioners;

    public SetupService(IEnumerable<ISetup> setups, IEnumerable<IDriverFactory>? factories = null, IEnumerable<IProvisioner>? provisioners = null)
    {
        _setups = [..setups];
        _factories = [..factories ?? []];
        // ToDictionary throws when two provisioners share a ProviderId.
        _provisioners = (provisioners ?? []).ToDictionary(p => p.ProviderId, StringComparer.Ordinal);

        // Subscribed here and removed in Dispose; the handlers would otherwise keep this service
        // reachable from every tool.
        foreach (ISetup setup in _setups) { setup.Changed += OnSetupChanged; }
    }

    /// <summary>
    /// One of the tools changed — an install returned, a check was read.
    /// </summary>
    public event Action? Changed;

    private void OnSetupChanged() => Changed?.Invoke();

    /// Every tool this computer can set up.
    // ReSharper disable once ReturnTypeCanBeEnumerable.Global
    public IReadOnlyList<ISetup> GetSetups() => _setups;

    public ISetup? Find(string setupId) => _setups.FirstOrDefault(s => s.SetupId == setupId);

    /// Everything this profile stands on — what its factory asks for, and what
    /// its environment asks for — each tool once, even when both ask for it.
    public IReadOnlyList<ISetup> SetupsOf(DeviceProfile profile)
    {
        List<ISetup> found = [];

        // Only the first factory that supports the profile counts.
        IDriverFactory? factory = _factories.FirstOrDefault(f => f.Supports(profile));
        if (factory is not null) { found.AddRange(factory.Needs(profile)); }

        ProvisionSpec? provision = profile.Provision;
        if (provision is not null) { found.AddRange(SetupsOf(provision)); }
        
        List<ISetup> setups = [];
        // Distinct goes by each tool's equality, so the same tool from both factory and
        // provisioner appears once, where the factory put it.
        setups.AddRange(found.Distinct());
        return setups;
    }

    /// Every tool a specific environment needs. Which tools is the
    /// environment's business; none when no provisioner knows it.
    public IReadOnlyList<ISetup> SetupsOf(ProvisionSpec spec)
    {
        // An unknown ProvisionerId means no tools rather than an error.
        if (!_provisioners.TryGetValue(spec.ProvisionerId, out IProvisioner? provisioner)) return [];

        return provisioner.Needs(spec);
    }

    /// Whether everything this profile needs is already present — checked on
    /// whatever was last read, without reading again.
    public bool IsReady(DeviceProfile profile) => SetupsOf(profile).All(s => s.IsPresent);

    // The list is copied before anything is awaited — checking a tool can
    // change the list under the enumeration it's in.

    /// Reads every tool again, not only the ones we last thought weren't there.
    public static async Task ReadEachAsync(IEnumerable<ISetup> setups, CancellationToken cancellationToken = default)
    {
        // Copied first, because rechecking can change the collection being walked.
        foreach (ISetup setup in setups.ToList())
        {
            await setup.RecheckAsync(cancellationToken);
        }
    }

    /// Reads only the tools that have not been checked yet.
    public static async Task ReadUncheckedAsync(IEnumerable<ISetup> setups, CancellationToken cancellationToken = default)
    {
        // The filter runs once, before any await, so tools whose status changes while this runs
        // are neither added nor skipped.
        foreach (ISetup setup in setups.Where(s => s.Status is SetupStatus.Unchecked).ToList())
        {
            await setup.RecheckAsync(cancellationToken);
        }
    }

    /// Makes sure everything is present before connecting, so a person hears
    /// the setup's own words rather than what a later step found instead.
    /// Throws for the first tool that is still missing.
    public static async Task RequirePresentAsync(IEnumerable<ISetup> setups, CancellationToken cancellationToken = default)
    {
        foreach (ISetup setup in setups)
        {
            // Not while something is still being set up — wait for it first,
            // then check again on what happened.
            if (!setup.IsPresent)
            {
                // Waiting first means the recheck sees how a running install ended rather than its
                // midway state.
                if (setup.IsBusy()) { await setup.WaitUntilIdleAsync(cancellationToken); }

                await setup.RecheckAsync(cancellationToken);

                string? remedy = RemedyOf(setup.Status);
                // Stops at the first tool still missing after the recheck; later tools are not
                // checked.
                if (remedy is not null) { throw new ToolMissingException(setup.SetupId, setup.Label, remedy); }
            }
        }
    }

    /// What a person reads when this stood in the way of what they pressed.
    /// Null when the tool is present.
    private static string? RemedyOf(SetupStatus status) => status switch
                                                           {
                                                               SetupStatus.Present => null,
                                                               SetupStatus.Unsupported unsupported => $"{AsSentence(unsupported.Reason)}This computer cannot have it.",
                                                               SetupStatus.Missing missing => $"{AsSentence(missing.Reason)}{PressSetUp}",
                                                               _ => PressSetUp,
                                                           };

    private const string PressSetUp = "Press Set up on the device, then try again.";

    /// A reason as a sentence of its own, ending in a full stop and a space;
    /// nothing when there is no reason.
    private static string AsSentence(string? reason) => reason is not { Length: > 0 } ? ""
                                                      : reason.EndsWith('.')         ? $"{reason} "
                                                                                     : $"{reason}. ";

    public void Dispose()
    {
        foreach (ISetup setup in _setups) { setup.Changed -= OnSetupChanged; }
    }
}

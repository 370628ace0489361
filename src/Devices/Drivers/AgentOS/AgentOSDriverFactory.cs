using System.Collections.Concurrent;
using BridaVan.Devices.Setup.AgentOs;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Declarations.Setup;

namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// Builds AgentOS drivers from profiles. The pooled product is the connection
/// (<see cref="AgentOSClient"/>, keyed on host and port). Loopback and companion profiles need
/// the local AgentOS setup, when one is given.
/// </summary>
public sealed class AgentOSDriverFactory(AgentOsSetup? agentOs = null) : IDriverFactory
{
    /// <summary>
    /// The fallback display id when no driver-spec default is in place.
    /// </summary>
    private const int DefaultDisplayId = 1;

    public bool Supports(DeviceProfile profile)
    {
        var c = profile.Client;
        return c is AgentOSClientSpec or CompanionClientSpec;
    }

    /// <summary>
    /// The setups a profile needs: the local AgentOS setup for loopback and companion profiles.
    /// </summary>
    /// <param name="profile">The profile being provisioned.</param>
    public IReadOnlyList<ISetup> Needs(DeviceProfile profile)
    {
        var setup = agentOs;
        // Remote profiles need no setup, and neither do any profiles when the factory has no
        // setup.
        return profile.Client is AgentOSClientSpec { IsLoopback: true } or CompanionClientSpec
            && setup != null
            ? [setup]
            : [];
    }

    /// <summary>
    /// The client is the opened driver type's transport resource — whether one per driver or
    /// one per pool key rests with the factory.
    /// </summary>
    public Driver Create(DeviceProfile profile, Client client)
    {
        var config = profile.Driver as AgentOSDriverSpec ?? new AgentOSDriverSpec();
        var agentOsClient = client as AgentOSClient
            ?? throw new InvalidOperationException(
                "An AgentOSDriver needs an AgentOSClient; register AgentOSClientFactory.");
        switch (profile.Client)
        {
            // Only specs that carry a computer id change the client; other specs leave any id
            // already on a shared client.
            case AgentOSClientSpec { ComputerId: { } computerId }:
                agentOsClient.ComputerId = computerId;
                break;

            case CompanionClientSpec companion:
            {
                var companionErrors = companion.Validate();
                if (companionErrors is { Count: > 0 })
                {
                    throw new DeviceArgumentException(
                        $"Profile '{profile.Name}' is invalid: {string.Join(' ', companionErrors)}");
                }

                // Pin the client to the companion and name its target per profile.
                agentOsClient.Companion = companion;
                // Includes the profile id so each companion profile gets its own stable target
                // name.
                agentOsClient.CompanionTargetName = "companion-" + profile.Id;
                break;
            }
        }

        // With no display in the spec, display 1 is used, which matches the client's starting
        // display.
        var common = config.Display ?? new DisplayConfig
        {
            Id = DefaultDisplayId,
        };
        var config2 = new AgentOSDriverConfig(
            MapDisplay(common),
            MapUserSession(config.UserSession ?? DefaultUserSession));
        // The profile name always fills TargetName, so the computer id or endpoint fallback in the
        // driver applies only when the name is null.
        return new AgentOSDriver(agentOsClient, config2 with { TargetName = profile.Name });
    }

    /// <summary>
    /// The user session a driver without an explicit <c>userSession</c> resolves to: the
    /// current desktop session kept in the foreground.
    /// </summary>
    private static UserSessionConfig DefaultUserSession => new()
    {
        Acquire = new CurrentConfig(),
        Mode = new ForegroundConfig(),
    };

    /// <summary>
    /// Mirrors a Declarations-side <c>DisplayConfig</c> into the driver's display locator.
    /// </summary>
    private static DisplayLocator MapDisplay(DisplayConfig c)
    {
        return new DisplayLocator(c.Id, c.Resolution != null
            ? new BridaVan.Devices.Declarations.Drivers.Resolution(
                c.Resolution.Width, c.Resolution.Height)
            : null);
    }

    /// <summary>
    /// Carries a Declarations user-session config over into the driver's user session.
    /// </summary>
    private static UserSession? MapUserSession(UserSessionConfig? c)
    {
        // Create always passes a non-null config, because the default user session fills in for a
        // missing one.
        return c == null ? null : new UserSession
        {
            Acquire = MapAcquire(c.Acquire),
            Mode = MapMode(c.Mode),
        };
    }

    private static IUserSessionAcquisition MapAcquire(IAcquisitionConfig c)
    {
        return c switch
        {
            InteractiveConfig i => new InteractiveAcquisition(
                i.Username, i.PasswordSecret, i.LogInIfMissing),
            UnlockedConfig u => new UnlockedAcquisition(u.PasswordSecret),
            CurrentConfig => new CurrentAcquisition(),
            _ => throw new NotSupportedException(
                $"Unknown acquisition variant {c.GetType().Name}."),
        };
    }

    private static ISessionMode MapMode(ISessionModeConfig c)
    {
        return c switch
        {
            ForegroundConfig => new ForegroundMode(),
            BackgroundConfig => new BackgroundMode(),
            _ => throw new NotSupportedException(
                $"Unknown session-mode variant {c.GetType().Name}."),
        };
    }
}

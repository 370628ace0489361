using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Drivers.AgentOS;

namespace BridaVan.Devices.Drivers;

/// <summary>
/// Turns an AgentOS connect failure into a message naming the profile.
/// </summary>
public static class ConnectFailure
{
    /// <returns>
    /// The message to show for an AgentOS connect failure.
    /// </returns>
    public static string Describe(string profileName, Exception ex)
    {
        // Reads the host platform on every call.
        return Describe(profileName, ex, AgentOsAvailability.IsIntelMac);
    }

    /// <param name="intelMac">
    /// Supplied rather than read so the wording can be asserted on any host; the
    /// real caller reads <see cref="AgentOsAvailability.IsIntelMac"/>.
    /// </param>
    public static string Describe(string profileName, Exception ex, bool intelMac)
    {
        // Walks the InnerException chain, so a ControllerNotFoundException wrapped at any depth
        // gets the install guidance. The first match wins.
        for (Exception? failure = ex; failure is not null; failure = failure.InnerException)
        {
            if (failure is not ControllerNotFoundException) continue;
            return intelMac
                ? $"Couldn't connect '{profileName}': AgentOS is not yet available for Intel Macs. "
                  + "Run desktop tests on a Mac with Apple Silicon, on Windows or on Linux. If "
                  + "you have an AgentOS build for this Mac, set its path in Settings → AgentOS."
                : $"Couldn't connect '{profileName}' automatically. Please make sure "
                  + $"BridaVan AgentOS is installed on '{profileName}'. See "
                  + "https://docs.bridavan.com/docs/agentos/installation/standalone";
        }

        // Uses the outer exception's message, not that of the innermost one.
        return $"Couldn't connect '{profileName}' automatically: {ex.Message}";
    }
}

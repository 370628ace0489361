using System;
using System.Runtime.InteropServices;

namespace BridaVan.Devices.Declarations.Setup;

/// <summary>
/// Where BridaVan 2.0 can run at all, and what the app says where it cannot.
///
/// There is no official AgentOS for Intel Macs; a build compiled by hand will run, but shipping one
/// implies a support this app cannot honour. So where no official AgentOS exists, the app does as
/// little as it can about that fact: say so once, where the user is actually trying to do something,
/// and make sure the whole of 1.x still works — nothing here is a blocking error and nothing here is a
/// hardware banner. Desktop testing is simply a thing Intel Macs are told to do elsewhere; the setup
/// window does not grow a clause to explain the same sentence everywhere it is needed.
/// </summary>
public static class AgentOsAvailability
{
    /// <summary>A fact about the machine, the way a renderer sees it: no interpretation, no prose.</summary>
    public const string IntelMacUnavailable = "AgentOS is not yet available for Intel Macs.";

    /// <summary>What Intel Mac users have instead — said once, not in every window that mentions desktop.</summary>
    public const string IntelMacRemedy =
        "Run desktop tests on a Mac with Apple Silicon, on Windows or on Linux. If you have an AgentOS build for this Mac, set its path in Settings → AgentOS.";

    /// <summary>Right now: a macOS process on an x64 host. Read from the framework, never from a filesystem probe.</summary>
    public static bool IsIntelMac => IsIntelMacOn(OperatingSystem.IsMacOS(), RuntimeInformation.OSArchitecture);

    /// <summary>
    /// Separated from the live reading so callers and tests can supply any OS and architecture; an
    /// Arm64 Mac or an x64 Windows host yields false.
    /// </summary>
    public static bool IsIntelMacOn(bool isMacOs, Architecture architecture) =>
        isMacOs && architecture == Architecture.X64;
}

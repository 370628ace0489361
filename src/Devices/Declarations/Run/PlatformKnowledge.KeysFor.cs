using System.Collections.Generic;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Declarations.Run
{
    public static partial class PlatformKnowledge
    {
        /// <summary>
        /// The knowledge keys for one device, by the client it is driven through: a desktop's
        /// (<see cref="DesktopKeys"/>), Android's (<see cref="AndroidKeys"/>), iOS (plus the
        /// simulator's for a managed one), the web, or a companion's platform.
        /// </summary>
        public static IReadOnlyList<string> KeysFor(DeviceProfile device, DeviceFacts? facts) => device.Client switch
        {
            AgentOSClientSpec => DesktopKeys(facts, device.Driver?.FixedDisplay is not null),
            AndroidClientSpec => AndroidKeys(facts),
            IosClientSpec { Managed: true } => [Ios, IosSimulator],
            IosClientSpec => [Ios],
            WebClientSpec => [Web],
            CompanionClientSpec { Platform: CompanionPlatform.Ios } => [Companion, CompanionIos],
            CompanionClientSpec => [Companion, CompanionAndroid],
            _ => [],
        };
    }
}

using BridaVan.Drivers.Android;
using BridaVan.Drivers.Ios;
using BridaVan.Drivers.Multi;
using BridaVan.Drivers.Web;
using BridaVan.Drivers.AgentOS.Profiles;
using System.Text;

namespace BridaVan.Drivers.AgentOS;

/// <summary>
/// Renders a <see cref="BridaVan.Drivers.DeviceProfile"/> as markdown for the model's session
/// context. Pure and deterministic: consumers hand the
/// renderer a profile.
/// </summary>
public static class DeviceInformationRenderer
{
    public static string Render(DeviceProfile profile)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"### {profile.Name}");

        // DevicePrompt overrides Description. A whitespace-only prompt counts as unset and falls
        // back to Description.
        var description = !string.IsNullOrWhiteSpace(profile.DevicePrompt)
            ? profile.DevicePrompt
            : profile.Description;
        if (!string.IsNullOrWhiteSpace(description))
            sb.AppendLine(description!.Trim());

        // The first matching case wins. A subtype placed after its base type here would never be
        // reached.
        switch (profile)
        {
            case AndroidDeviceProfile a:
                sb.AppendLine($"- Type: Android device (adb serial `{a.Serial}`)");
                sb.AppendLine("- Interact with Android UI patterns: taps, swipes, the back/home gestures; apps are launched from the launcher or via deep links.");
                break;
            case WebBrowserProfile w:
                sb.AppendLine($"- Type: Web browser ({w.Browser}{(w.Headless ? ", headless" : "")})");
                if (!string.IsNullOrWhiteSpace(w.StartUrl))
                    sb.AppendLine($"- Start URL: {w.StartUrl}");
                sb.AppendLine("- The page screenshot has no address bar — use the navigation tools (goto/back/forward) to change pages.");
                break;
            case MultiSurfaceProfile m:
                sb.AppendLine("- Type: Cross-platform (multiple surfaces driven in one session)");
                if (m.IncludeDesktop)
                    sb.AppendLine($"  - Desktop half: AgentOS at {m.DesktopHost}:{m.DesktopPort}, display {m.DesktopDisplay}");
                // An empty serial means the profile has no Android half.
                if (m.AndroidSerial.Length > 0)
                    sb.AppendLine($"  - Android half: adb serial `{m.AndroidSerial}`");
                if (m.IncludeWeb)
                    sb.AppendLine($"  - Web half: {m.Browser}{(m.Headless ? " (headless)" : "")}");
                sb.AppendLine("- Address the surface you mean explicitly in each step (\"on the phone…\", \"in the browser…\", \"on the desktop…\").");
                break;
            case MultiComputerProfile mc:
                sb.AppendLine("- Type: Multi-computer (several desktop machines driven by one agent)");
                foreach (var computer in mc.Computers)
                    sb.AppendLine($"  - Computer \"{computer.Name}\" (computer_id: {computer.Name}): AgentOS at {computer.Host}:{computer.Port}, display {computer.Display}");
                // Indexing [0] requires Computers to hold at least one entry; an empty list throws
                // here.
                sb.AppendLine($"- The session starts on \"{mc.Computers[0].Name}\". Use the list/switch target-computer tools to move between machines; every action goes to the currently active computer.");
                sb.AppendLine("- Address the computer you mean by name in each step (\"on coordinator, …\").");
                break;
            case IosSimulatorProfile ios:
                // An unmanaged companion is addressed by host:port, and its udid is shown only
                // when non-empty. The managed form always prints the udid.
                sb.AppendLine(!ios.Managed
                    ? $"- Type: iOS simulator via idb_companion at {ios.Host}:{ios.Port}"
                        + (ios.Udid.Length > 0 ? $" (udid `{ios.Udid}`)" : "")
                    : $"- Type: iOS simulator via managed idb_companion (udid `{ios.Udid}`)");
                sb.AppendLine("- Interact with iOS UI patterns: taps, swipes, the home indicator (swipe up from the bottom edge); launch apps by bundle id or deep link instead of hunting the home screen.");
                break;
            case AgentOSStandaloneProfile standalone:
                sb.AppendLine($"- Type: Desktop via AgentOS at {standalone.Host}:{standalone.Port}, display {standalone.Display.Id}");
                sb.AppendLine("- Full desktop OS: windows, menus, keyboard shortcuts are available.");
                break;
            default:
                // Custom DeviceProfile that doesn't set DevicePrompt: emit the generic header
                // and let the description (already rendered above) carry the content.
                sb.AppendLine($"- Type: {profile.GetType().Name}");
                break;
        }

        // TrimEnd drops the newline left by the last AppendLine, so callers can join sections
        // without blank gaps.
        return sb.ToString().TrimEnd();
    }
}

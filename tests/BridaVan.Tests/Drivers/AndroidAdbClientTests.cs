using BridaVan.Tools.Android;
using Xunit;

namespace BridaVan.Tests.Drivers;

public class AndroidAdbClientTests
{
    [Fact]
    public void Displays_are_read_from_surfaceflinger_with_port_n_as_display_n_plus_one()
    {
        const string dump = "Display 4619827259835644672 (HWC display 0): port=0 pnpId=GGL displayName=\"EMU_display_0\"\r\n" +
                            "Display 4619827551948147201 (HWC display 1): port=1 pnpId=GGL displayName=\"EMU_display_1\"\n" +
                            "not a display line\n";
        // Port 0 becomes display 0 and port 1 display 2. A CRLF ending or a non-display line must
        // not break parsing.
        var displays = AndroidAdbClient.ParseDisplays(dump);
        Assert.Equal([0, 2], displays.Select(d => d.DisplayId));
        Assert.Equal("-d 2", displays[1].GetDisplayIdFlag());
        Assert.Equal("-d 4619827551948147201", displays[1].GetDisplayUniqueIdFlag());

        // With one display no -d flag is passed, so the flag is empty.
        var single = Assert.Single(AndroidAdbClient.ParseDisplays(dump.Split('\n')[0]));
        Assert.Equal("", single.GetDisplayIdFlag());
        // An empty dump yields one unknown display, not none.
        Assert.IsType<UnknownAndroidDisplay>(Assert.Single(AndroidAdbClient.ParseDisplays("")));
    }
}

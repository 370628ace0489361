using BridaVan.DesignSystem;
using Xunit;

namespace BridaVan.Tests.DesignSystem;

public class StatusTonesTests
{
    [Fact]
    public void Every_tone_a_screen_names_has_a_class_and_an_icon()
    {
        // Every enum value is checked, so a new tone without a class or icon fails here.
        foreach (var tone in Enum.GetValues<StatusTone>())
        {
            Assert.StartsWith("bridavan-tone--", StatusTones.CssClass(tone));
            Assert.NotEmpty(StatusTones.Icon(tone));
        }
        Assert.Equal("bridavan-tone-text bridavan-tone--fail", StatusTones.TextClass(StatusTone.Danger));
        // Pass and Success share one dot class.
        Assert.Equal(StatusTones.DotClass(StatusTone.Pass), StatusTones.DotClass(StatusTone.Success));
    }

    [Theory]
    [InlineData(1, 3, DropPosition.After)]
    [InlineData(3, 1, DropPosition.Before)]
    [InlineData(2, 2, DropPosition.None)]
    [InlineData(-1, 2, DropPosition.None)]
    public void A_dragged_row_lands_after_a_lower_target_and_before_a_higher_one(int from, int to, DropPosition expected)
    {
        Assert.Equal(expected, DropPositions.Between(from, to));
        // None has no class at all, the others "bridavan-drop-" plus the lowercased name.
        Assert.Equal(expected == DropPosition.None ? "" : $"bridavan-drop-{expected.ToString().ToLowerInvariant()}", DropPositions.CssClass(expected));
    }
}

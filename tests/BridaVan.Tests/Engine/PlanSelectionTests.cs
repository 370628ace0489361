using BridaVan.Operations.Run.Engine;
using Xunit;

namespace BridaVan.Tests.Engine;

/// <summary>What a plan's test selection holds after the editor's clicks (036 PlanSelection).</summary>
public sealed class PlanSelectionTests
{
    /// <summary>
    /// Folder entries end in "/", and their files share that prefix.
    /// </summary>
    private static readonly string[] Tree = ["login/", "login/a.md", "login/b.md", "smoke.md"];

    [Fact]
    public void Selecting_a_folders_last_file_collapses_it_into_the_folder_and_deselecting_one_expands_it_into_the_rest()
    {
        var one = PlanSelection.Toggle([], Tree, "login/a.md");
        Assert.Equal(["login/a.md"], one);
        Assert.Equal(["login/"], PlanSelection.Toggle(one, Tree, "login/b.md"));

        // Deselecting a.md from a selected "login/" leaves its other file, b.md, plus smoke.md.
        Assert.Equal(["login/b.md", "smoke.md"], PlanSelection.Toggle(["login/", "smoke.md"], Tree, "login/a.md"));
    }

    [Fact]
    public void A_range_takes_the_targets_new_state_for_every_row_and_a_partly_selected_folders_click_clears_it()
    {
        // smoke.md is unselected, so every row from the anchor b.md to smoke.md becomes selected.
        // Together with a.md, that collapses into "login/".
        var range = PlanSelection.Apply(["login/a.md"], Tree, new SelectionGesture("smoke.md", SelectionModifier.Range), anchor: "login/b.md");
        Assert.Equal(["login/", "smoke.md"], range);

        // "login/" is only partly selected (just a.md), so clicking it clears it.
        Assert.Equal(["smoke.md"], PlanSelection.CycleFolder(["login/a.md", "smoke.md"], Tree, "login/"));
    }
}

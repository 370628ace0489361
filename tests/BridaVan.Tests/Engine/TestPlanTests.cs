using Xunit;
using BridaVan.Operations.Run.Engine;

namespace BridaVan.Tests.Engine;

public sealed class TestPlanTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bv-plan-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Touch(string relative)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "Open the app.");
        return path;
    }

    [Fact]
    public void Yaml_plan_selects_its_tests_in_order()
    {
        var login = Touch("tests/login/sign_in.md");
        var logout = Touch("tests/login/sign_out.txt");
        Touch("tests/login/setup.md");
        var cart = Touch("tests/shop/cart.md");
        Touch("tests/shop/notes.log");
        var plans = Path.Combine(_root, "plans");
        Directory.CreateDirectory(plans);
        File.WriteAllText(Path.Combine(plans, "smoke.yaml"), """
            version: 1
            tests:
              - ./tests/shop/cart.md
              - tests/login/
              - tests/shop/cart.md
              - tests/shop/notes.log
              - tests/gone.md
              - ../outside.md
            """);

        // The expected order is: cart.md from the first entry, then the folder entry gives
        // sign_in.md and sign_out.txt but not setup.md, and the repeated cart.md adds nothing.
        var selection = TestPlan.LoadByStem(plans, "smoke").Expand(_root);

        Assert.Equal([cart, login, logout], selection.TestFiles);
        // notes.log exists but is still reported, like the missing file and the path that leaves
        // the root.
        Assert.Equal(["tests/shop/notes.log", "tests/gone.md", "../outside.md"], selection.MissingEntries);
    }

    [Fact]
    public void Plan_from_a_newer_version_is_refused()
    {
        var path = Path.Combine(_root, "next.yaml");
        // A version above the one the loader knows must throw rather than be read loosely.
        File.WriteAllText(path, "version: 99\ntests: [a.md]\n");

        Assert.Throws<TestPlanException>(() => TestPlan.Load(path));
    }
}

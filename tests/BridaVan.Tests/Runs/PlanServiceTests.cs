using BridaVan.Operations.Run.Engine;
using BridaVan.Persistence;
using BridaVan.Projects.Plans;
using BridaVan.Projects.Ports;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Xunit;

namespace BridaVan.Tests.Runs;

public sealed class PlanServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bv-plan-").FullName;

    [Fact]
    public async Task A_saved_plan_reads_back_with_its_tests_and_devices()
    {
        var root = ProjectRoot.Of(_root);
        // Any trigger edit throws, so saving this plan must not touch triggers.
        var plans = new PlanService(new NoTriggers());

        await plans.SaveAsync(root, null, "smoke", new TestPlan { Tests = ["tests/login.md", "tests/cart.md"], Devices = ["pc"] });

        // Plans are listed by their name alone, without folder or extension.
        Assert.Equal(new[] { "smoke" }, PlanService.Stems(root));
        var read = PlanService.Read(root, "smoke");
        Assert.Equal(new[] { "tests/login.md", "tests/cart.md" }, read.Tests);
        Assert.Equal(new[] { "pc" }, read.Devices);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private sealed class NoTriggers : ITriggerEdits
    {
        public Task<TriggerPlacement> EditAsync(ProjectRoot root, Func<IReadOnlyList<Trigger>, IReadOnlyList<Trigger>> change,
            CancellationToken cancellationToken = default) => throw new InvalidOperationException("No trigger is edited by a new plan.");
    }
}

using System.Collections.Generic;
using AfRun = BridaVan.Operations.Run.Services.Runs.Run;

namespace BridaVan.Operations.Run.Engine;

public sealed partial class RunnerService
{
    private sealed class PlannedTestsSink : IRunHooks
    {
        private readonly AfRun _run;

        public PlannedTestsSink(AfRun run) => _run = run;

        /// <summary>
        /// Hands the planned test list straight to the run, which keeps it as its own record of
        /// what was planned.
        /// </summary>
        public void OnTestsPlanned(IReadOnlyList<string> tests) => _run.SetPlannedTests(tests);
    }
}

using System.Collections.Generic;

namespace BridaVan.Operations.Run.Engine;

using Run = BridaVan.Operations.Run.Services.Runs.Run;

public sealed partial class RunnerService
{
    private sealed class PlannedTestsSink : IRunHooks
    {
        private readonly Run _run;

        public PlannedTestsSink(Run run) => _run = run;

        /// <summary>
        /// Hands the planned test list straight to the run, which keeps it as its own record of
        /// what was planned.
        /// </summary>
        public void OnTestsPlanned(IReadOnlyList<string> tests) => _run.SetPlannedTests(tests);
    }
}

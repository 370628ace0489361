namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>Who the user is, as picked in the onboarding role step.</summary>
public enum TesterRole
{
    /// <summary>Runs QA and test automation.</summary>
    RunQaTests,

    /// <summary>Manages a testing team.</summary>
    ManageTestingTeam,

    /// <summary>Manages testers and budgets.</summary>
    ManageTestersAndBudget,

    /// <summary>Builds software.</summary>
    BuildSoftware,

    /// <summary>Something else.</summary>
    Other,
}

/// <summary>The workspace plan.</summary>
public enum WorkspacePlan
{
    /// <summary>The trial plan.</summary>
    Trial,

    /// <summary>A paid plan.</summary>
    Paid,

    /// <summary>The plan is not known.</summary>
    Unknown,
}

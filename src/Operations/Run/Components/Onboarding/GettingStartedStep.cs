namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// Steps of the getting-started flow, in order.
/// </summary>
public enum GettingStartedStep
{
    OpenTest,
    RunTest,
    PassTest,
    ViewResults,
}

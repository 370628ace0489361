using BridaVan.Operations.Run.Services.Runs;

namespace BridaVan.Run.Headless;

/// <summary>Everything needed to run <see cref="Request"/> in-process.</summary>
internal sealed record HeadlessRunJob(RunArgs Options, HeadlessRunPreparation.Prepared Prepared, HeadlessRunSecrets Secrets, RunRequest Request)
{
    /// <summary>
    /// Both paths come from the prepared context, not from the request or the options.
    /// </summary>
    public string ProjectRoot => Prepared.Context.ProjectRoot;

    public string AgentWorkspace => Prepared.Context.AgentWorkspace;
}

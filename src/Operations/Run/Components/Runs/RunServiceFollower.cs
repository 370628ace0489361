using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Models;
using BridaVan.Operations.Run.Services;
using BridaVan.Operations.Run.Services.RunService;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Follows one run of the run service (a background run) whose conversation the Runs page shows:
/// its rows are read from the service a piece at a time, and its activity tells the page when to reload.
/// </summary>
public sealed class RunServiceFollower(RunHostService service)
{
    private string? _folder;
    private HostedRun? _hosted;
    private readonly List<ChatMessage> _rows = [];
    private int _lastBackgroundCount = -1;

    /// <summary>Whether <paramref name="runFolder"/> is the run followed.</summary>
    public bool Follows(string runFolder) => _folder is { } folder && RunHistoryReader.SameFolder(folder, runFolder);

    /// <summary>Starts following the run in <paramref name="runFolder"/>, from its first row.</summary>
    public void Begin(string runFolder, HostedRun hosted)
    {
        _folder = runFolder;
        _hosted = hosted;
        _rows.Clear();
    }

    public void Stop()
    {
        _folder = null;
        _hosted = null;
        _rows.Clear();
    }

    /// <summary>
    /// The service changed: a reload is called for when the number of its runs of the open project
    /// changed, or while the followed conversation is on screen.
    /// </summary>
    public bool NoteActivity(int backgroundRuns, bool showingFollowedConversation)
    {
        var changed = backgroundRuns != _lastBackgroundCount;
        _lastBackgroundCount = backgroundRuns;
        return changed || showingFollowedConversation;
    }

    /// <summary>The followed run's conversation with the rows the service has added since the last read; null when nothing is followed or the read failed.</summary>
    public async Task<IReadOnlyList<ConversationMessage>?> ReadAsync(RunSummary followed)
    {
        if (_hosted is not { } hosted || !Follows(followed.FullPath))
        {
            return null;
        }

        try
        {
            _rows.AddRange(await service.ReadConversationAsync(hosted.RunId, _rows.Count));
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            return null;
        }

        return ReporterMapper.ToConvoLog(_rows, file => RunHistoryReader.ResolveTestVerdict(followed, followed.FullPath, file));
    }

    /// <summary>The name a background run goes by: the one its row in the background list shows.</summary>
    public static string DisplayName(HostedRun run) => BackgroundRunRows.Name(run);
}

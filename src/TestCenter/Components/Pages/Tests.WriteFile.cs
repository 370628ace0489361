using BridaVan.Persistence;
using BridaVan.Projects.Documents;
using BridaVan.TestCenter.Domain;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.TestCenter.Components.Pages;

public partial class Tests
{
    /// <summary>
    /// Saves the editor's content against the revision this edit was based on. A file changed on
    /// disk since then is not overwritten: the conflict dialog opens and the result is false.
    /// </summary>
    private async Task<bool> WriteFileAsync(File file, string content, CancellationToken cancellationToken = default)
    {
        _diskRevisions.TryGetValue(file.RelativePath, out var expected);
        try
        {
            _diskRevisions[file.RelativePath] = await ProjectFileStore.SaveFromEditorAsync(
                ProjectRoot.Of(file.Root.FullPath), file.RelativePath, content, expected!, cancellationToken);
            return true;
        }
        catch (ProjectOperationException e) when (e.Refusal == ProjectRefusal.ChangedSinceRead)
        {
            _diskConflict = file;
            await InvokeAsync(StateHasChanged);
            return false;
        }
    }
}

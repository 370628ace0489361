using System.IO;
using System.Windows.Forms;
using BridaVan.TestCenter.Services;

namespace BridaVan.Desktop.Windows.Services;

/// <summary>
/// Windows folder picker backed by the WinForms <c>FolderBrowserDialog</c>,
/// shown on the WinForms thread via <c>form.BeginInvoke</c>.
/// </summary>
public sealed class WindowsFolderPicker : IFolderPicker
{
    public Task<string?> PickFolderAsync(string? title = null, string? initialDirectory = null, CancellationToken cancellationToken = default)
    {
        return ShowAsync(title, dlg =>
        {
            // A missing or empty directory is ignored, and the dialog opens at its own default.
            if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
                dlg.InitialDirectory = initialDirectory;
        }, cancellationToken);
    }

    public Task<string?> ChangeFolderAsync(string current, string? title = null, CancellationToken cancellationToken = default)
    {
        return ShowAsync(title, dlg =>
        {
            if (Directory.Exists(current))
            {
                dlg.SelectedPath = current;
                return;
            }

            // Else the dialog opens at its own default, so fall back to the nearest
            // existing parent.
            var parent = NearestExistingParent(current);
            if (parent is not null)
                dlg.InitialDirectory = parent;
        }, cancellationToken);
    }

    private static string? NearestExistingParent(string path)
    {
        // Trimming the trailing separator first stops "C:\a\b\" from giving "C:\a\b" as its own
        // parent.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));
        // Climbs until a folder exists; returns null when even the root is missing or the path has
        // no parent.
        while (parent is not null && !Directory.Exists(parent))
            parent = Path.GetDirectoryName(parent);
        return parent;
    }

    private static Task<string?> ShowAsync(string? title, Action<FolderBrowserDialog> configure, CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource<string?>();
        // Cancelling completes the task but does not close a dialog that is already open; its
        // later result is dropped by TrySetResult.
        cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));

        // Uses the first open form as owner; with none open, null is returned as though the user
        // cancelled.
        var form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault();
        if (form is null)
        {
            tcs.TrySetResult(null);
            return tcs.Task;
        }

        // The dialog has to run on the form's UI thread, so it is queued and the task finishes
        // when the dialog closes.
        form.BeginInvoke(new Action(() =>
        {
            try
            {
                using var dlg = new FolderBrowserDialog
                {
                    Description = title ?? "Open folder",
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true
                };

                configure(dlg);

                var result = dlg.ShowDialog(form);
                // Cancel or close yields null rather than an exception.
                tcs.TrySetResult(result == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Other exception types are not caught here, so they are raised on the UI thread
                // and the task never completes.
                tcs.TrySetException(ex);
            }
        }));

        return tcs.Task;
    }
}

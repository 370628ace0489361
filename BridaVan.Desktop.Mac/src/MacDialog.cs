using System.Diagnostics;

namespace BridaVan.Desktop.Mac;

// An AppleScript display dialog is a native modal, independent of Photino's window.
internal static class MacDialog
{
    /// <summary>
    /// A nonzero exit code counts as a refusal. osascript exits that way when the cancel button is
    /// pressed, so Confirm returns false.
    /// </summary>
    private const string CancelButton = "Cancel";

    // False is a refusal, and so is a failure to ask at all.
    public static bool Confirm(string title, string message, string confirmButton)
    {
        // Cancel is both the default and the cancel button. Return or Escape therefore refuses,
        // and only clicking the confirm button agrees.
        return Run(
            $"display dialog {Quote(message)} with title {Quote(title)} "
                + $"buttons {{{Quote(CancelButton)}, {Quote(confirmButton)}}} "
                + $"default button {Quote(CancelButton)} cancel button {Quote(CancelButton)} with icon caution"
        );
    }

    /// <summary>
    /// The result is ignored because an alert only has OK and nothing depends on the answer.
    /// </summary>
    public static void Alert(string title, string message)
    {
        Run(
            $"display alert {Quote(title)} message {Quote(message)} as critical buttons {{\"OK\"}}"
        );
    }

    /// <summary>
    /// Blocks the calling thread until the dialog is dismissed. Each argument is passed as a
    /// separate item, so no shell parses the script.
    /// </summary>
    private static bool Run(string script)
    {
        var startInfo = new ProcessStartInfo("/usr/bin/osascript") { UseShellExecute = false };
        startInfo.ArgumentList.Add("-e");
        startInfo.ArgumentList.Add(script);

        using var process = Process.Start(startInfo);
        if (process == null)
            return false;

        process.WaitForExit();
        return process.ExitCode == 0;
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped. In the other order, the backslash added
    /// before each quote would itself be doubled. For example, a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string text) =>
        "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}

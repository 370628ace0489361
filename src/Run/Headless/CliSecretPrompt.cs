using System.Text;

namespace BridaVan.Run.Headless;

/// <summary>
/// Reads a credential off the terminal itself, masked.
/// </summary>
/// <remarks>
/// The secret goes to nowhere but its caller: it is not written back as a setting, not logged, and
/// not echoed.
/// </remarks>
internal static class CliSecretPrompt
{
    /// <param name="output">
    /// Where the prompt question and the masking characters are written.
    /// </param>
    public static SecretReader Console(TextWriter output) =>
        new(
            (prompt, cancellationToken) =>
            {
                output.Write(prompt);
                output.Flush();

                var typed = new StringBuilder();
                // Cancellation is checked only between keys, since ReadKey blocks until one
                // arrives.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // intercept keeps the key from echoing, so only the mask reaches the terminal.
                    var key = System.Console.ReadKey(intercept: true);
                    if (key.Key == ConsoleKey.Enter)
                        break;
                    Type(typed, key, output);
                }

                // The line is ended even on cancel, so later output does not continue the masked
                // line.
                output.WriteLine();

                // A canceled read returns null, never the partial secret, so callers can tell a
                // cancel from an empty entry.
                return Task.FromResult<string?>(
                    cancellationToken.IsCancellationRequested ? null : typed.ToString()
                );
            }
        );

    private static void Type(StringBuilder typed, ConsoleKeyInfo key, TextWriter output)
    {
        if (key.Key == ConsoleKey.Backspace)
        {
            if (typed.Length == 0)
                return;

            // Backspace removes the last character and its star, backing up, blanking and backing
            // up again.
            typed.Length--;
            output.Write("\b \b");
            return;
        }

        // A control character is never the user's secret, and echoing one as a '*' would print
        // a stray glyph where nothing was typed.
        if (char.IsControl(key.KeyChar))
            return;
        typed.Append(key.KeyChar);
        output.Write('*');
    }
}

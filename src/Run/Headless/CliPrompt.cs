using System.Globalization;

namespace BridaVan.Run.Headless;

/// <summary>
/// Asks the operator to choose one of the things on offer, by writing the numbers out and reading
/// one back.
/// </summary>
/// <remarks>
/// One prompt serves every place that asks, so they cannot disagree about what counts as an
/// answer. What the list prints or matches on is the caller's business.
/// </remarks>
internal static class CliPrompt
{
    internal sealed record Choices<T>(
        IReadOnlyList<T> Items,
        string Question,
        string Label,
        Func<T, string> Line,
        Func<T, string> Id
    );

    /// <summary>
    /// How much of the user an answer is worth: 'Picked' names an entry, 'Canceled' means the
    /// wait was canceled, and 'Unknown' means the answer was given but names nothing - a stale
    /// id or a typo.
    /// </summary>
    internal enum Answer
    {
        Picked,
        Canceled,
        Unknown,
    }

    /// <summary>
    /// Given is the trimmed answer, returned even when it names nothing, so the caller can report
    /// what was typed.
    /// </summary>
    public static async Task<(T? Item, Answer Answer, string Given)> PickAsync<T>(
        Choices<T> choices,
        CliConsole console,
        TextReader input,
        CancellationToken cancellationToken
    )
        where T : class
    {
        var (items, question, label, line, id) = choices;
        console.Ask(question);
        // Numbers are shown from 1, so entry i is listed as i + 1.
        for (var i = 0; i < items.Count; i++)
            console.Ask($"  {i + 1}) {line(items[i])}");

        // With an empty list the range prints as [1-0], no number can be picked, and only an id
        // could match.
        console.Ask($"{label} [1-{items.Count}]: ", newLine: false);
        string answer;
        try
        {
            // Blocking on stdin stops nothing when cancellation lands, and the run has to
            // stop waiting on it, not wait for the answer anyway.
            answer = (
                    await Task.Run(input.ReadLine, CancellationToken.None)
                        .WaitAsync(cancellationToken)
                        .ConfigureAwait(false)
                )
                    ?.Trim() ?? "";
        }
        catch (OperationCanceledException)
        {
            // Only a canceled wait lands here; the read it started keeps running in the
            // background.
            return (null, Answer.Canceled, "");
        }
        // NumberStyles.None rejects signs, spaces and separators, so "+2" or "1,0" fall through to
        // the id match.
        if (
            int.TryParse(answer, NumberStyles.None, CultureInfo.InvariantCulture, out var picked)
            && picked >= 1
            && picked <= items.Count
        )
            return (items[picked - 1], Answer.Picked, answer);

        // The id is what these numbers stand for: the value a caller can hold on to, while the
        // line is free to be reworded.
        var item = items.FirstOrDefault(item => id(item) == answer);
        return item is null ? (null, Answer.Unknown, answer) : (item, Answer.Picked, answer);
    }
}

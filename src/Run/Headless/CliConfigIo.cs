using System.Collections.Immutable;
using BridaVan.Configuration;

namespace BridaVan.Run.Headless;

/// <summary>
/// Text input and secret reading for the CLI's interactive login and config editing, kept out
/// of <see cref="CliConfig"/> so that a test can inject a fixed reader.
/// </summary>
/// <param name="Interactive">Whether the console is interactive; the field prompts refuse otherwise.</param>
/// <param name="Input">The reader lines are read from.</param>
/// <param name="ReadSecret">Reads one secret line of input without echo.</param>
/// <param name="ReadStdin">Reads standard input; only resolvers with ReadsStandardInput invoke it.</param>
internal sealed record CliConfigIo(
    bool Interactive,
    TextReader Input,
    SecretReader ReadSecret,
    Func<Task<string>> ReadStdin);

namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.Buffers;
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    
    /// <summary>Custom <see cref="Regex"/>-derived type matching <c>${name}</c> placeholders.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.14.32716")]
    internal sealed class PlaceholderRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly PlaceholderRegex Instance = new PlaceholderRegex();
    
        /// <summary>Initializes the instance.</summary>
        private PlaceholderRegex()
        {
            pattern = "\\$\\{([A-Za-z_][A-Za-z0-9_.]*)\\}";
            roptions = RegexOptions.None;
            ValidateMatchTimeout(RegexSupport.s_defaultTimeout);
            internalMatchTimeout = RegexSupport.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 2;
        }
    
        /// <summary>Provides a factory for creating <see cref="RegexRunner"/> instances to be used by methods on <see cref="Regex"/>.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by methods on <see cref="Regex"/>.</summary>
            protected override RegexRunner CreateInstance() => new Runner();
    
            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    while (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        if (TryMatchAtCurrentPosition(inputSpan) || runtextpos == inputSpan.Length)
                        {
                            break;
                        }
                        runtextpos++;
                        // If we're not currently at the end of the input, and the time since the last check hasn't
                        // exceeded our match timeout time, then bump ourselves along one more time.
                        // The match timeout was validated on construction and does not need to be validated here.
                        if (RegexSupport.s_hasTimeout)
                        {
                            CheckTimeout();
                        }
                    }
                }
    
                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a starting location is found; false otherwise.</returns>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
    
                    // Any possible match is at least 4 characters.
                    if (pos <= inputSpan.Length - 4)
                    {
                        int i = inputSpan.Slice(pos).IndexOfAny(RegexSupport.s_indexOfString_0EB7C57F1E1613EE8D069A853AC87996AAC4AB66EE1DBD194489F3BEE08ED9A3);
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }
    
                    runtextpos = inputSpan.Length;
                    return false;
                }
    
                /// <summary>Determine whether <paramref name="inputSpan"/> at base.runtextpos is a match for the regular expression.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if the regular expression matches at the current position; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    int capturepos = 0;
                    ReadOnlySpan<char> slice;
    
                    // Match the string "${" or backtrack.
                    slice = inputSpan.Slice(pos);
                    if (!slice.StartsWith("${"))
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos += 2;
    
                    // Match the regex [A-Za-z_][A-Za-z0-9_\.]* or backtrack.
                    slice = inputSpan.Slice(pos);
                    capturepos = pos;
                    if (slice.IsEmpty)
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    switch (slice[0])
                    {
    
                        case >= 'A' and <= 'Z':
                        case '_':
                        case >= 'a' and <= 'z':
                            break;
    
                        default:
                        {
                            UncaptureUntil(0);
                            return false;
                        }
                    }
    
                    int iteration = slice.Slice(1).IndexOfAnyExcept(RegexSupport.s_asciiLettersAndDigitsAndDotUnderscore);
                    if (iteration < 0)
                    {
                        iteration = slice.Length - 1;
                    }
                    slice = slice.Slice(iteration);
                    pos += iteration;
    
                    pos++;
                    base.Capture(1, capturepos, pos);
    
                    // Match a '}' or backtrack.
                    slice = inputSpan.Slice(pos);
                    if (slice.IsEmpty || slice[0] != '}')
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos++;
    
                    runtextpos = pos;
                    base.Capture(0, matchStart, pos);
                    return true;
                }
    
                /// <summary>Undo captures until the specified capture position is reached.</summary>
                /// <param name="capturePosition">The capture position to return to.</param>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private void UncaptureUntil(int capturePosition)
                {
                    while (base.Crawlpos() > capturePosition)
                    {
                        base.Uncapture();
                    }
                }
            }
        }
    }
}

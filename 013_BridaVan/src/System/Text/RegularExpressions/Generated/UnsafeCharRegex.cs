namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.Buffers;
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    
    /// <summary>Custom <see cref="Regex"/>-derived type matching any character other than ASCII letters, digits, '_' and '-'.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.14.32716")]
    internal sealed class UnsafeCharRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly UnsafeCharRegex Instance = new UnsafeCharRegex();
    
        /// <summary>Initializes the instance.</summary>
        private UnsafeCharRegex()
        {
            pattern = "[^a-zA-Z0-9_-]";
            roptions = RegexOptions.None;
            ValidateMatchTimeout(RegexSupport.s_defaultTimeout);
            internalMatchTimeout = RegexSupport.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 1;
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
                    if (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        int start = runtextpos;
                        runtextpos++;
                        base.Capture(0, start, runtextpos);
                    }
                }
    
                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a starting location is found; false otherwise.</returns>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
    
                    // Any possible match is at least 1 character.
                    if ((uint)pos < (uint)inputSpan.Length)
                    {
                        int i = inputSpan.Slice(pos).IndexOfAnyExcept(RegexSupport.s_asciiLettersAndDigitsAndDashUnderscore);
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }
    
                    runtextpos = inputSpan.Length;
                    return false;
                }
            }
        }
    }
}

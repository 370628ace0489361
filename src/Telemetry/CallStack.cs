using System.Collections.Immutable;
using System.Security.Cryptography;

namespace BridaVan.Telemetry;

/// <summary>
/// Task-flow-local call stack of telemetry call IDs. AsyncLocal gives each async
/// flow its own immutable stack.
/// Note: AsyncLocal flows copy-on-await, so a Dispose in a continuation that runs
/// on a different flow than its PushCall would leave the pushing flow's entry
/// behind; scopes must be disposed in the flow that created them.
/// </summary>
internal sealed class CallStack
{
    private const int MaxDepth = 100;

    private readonly AsyncLocal<ImmutableStack<string>?> _stack = new();

    public IReadOnlyList<string> Current
    {
        get
        {
            var stack = _stack.Value ?? ImmutableStack<string>.Empty;
            var ordered = new List<string>();
            // Reverse yields outermost first, because the immutable stack enumerates newest first.
            ordered.AddRange(stack.Reverse());
            return ordered.AsReadOnly();
        }
    }

    public string PushCall()
    {
        var stack = _stack.Value ?? ImmutableStack<string>.Empty;
        // Count() walks the whole stack, so the cost is at most MaxDepth steps per push.
        if (stack.Count() >= MaxDepth)
        {
            // Record catches this and returns a no-op scope, so deep recursion stops being tracked
            // instead of growing without limit.
            throw new InvalidOperationException("Call stack is at max depth");
        }

        // 8 random bytes give a 16-character lowercase hex ID.
        var callId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        _stack.Value = stack.Push(callId);
        return callId;
    }

    public void PopCall()
    {
        var stack = _stack.Value;
        // Popping an empty or unset stack is a no-op, so an extra Dispose cannot throw.
        if (stack is not null && !stack.IsEmpty)
        {
            _stack.Value = stack.Pop();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.Shared;
using BridaVan.Shared.Models;

namespace BridaVan.UI.Components.Onboarding;

/// <summary>The tallies of one round of sending invites, and whether it was a retry.</summary>
public sealed record InviteBatch(
    int Requested,
    int Invited,
    int Failed,
    int ServerErrors,
    bool Retry);

/// <summary>One address's outcome in the workspace step's invite screen.</summary>
public sealed record TeammateInvite(
    string Address,
    InviteState State,
    string Reason = null,
    bool Retryable = false);

/// <summary>The addresses typed into the workspace step's invite screen, and what each one
/// came back with.</summary>
public sealed class TeammateInvites
{
    /// <summary>
    /// Shown in place of the server's text whenever the service itself failed, and those entries
    /// stay retryable.
    /// </summary>
    public const string ServiceFailure =
        "The BridaVan service couldn't send this invite. Try again, or invite from the BridaVan Hub later.";

    private readonly List<TeammateInvite> _invites = new();
    public IReadOnlyList<TeammateInvite> Invites => _invites;

    public string Pending { get; set; } = "";
    public IReadOnlyList<string> Invalid { get; private set; } = Array.Empty<string>();

    public bool Sending => _invites.Exists(i => i.State == InviteState.Sending);

    /// <summary>Whether there's anything left to send: the list's own entries (pending, or a
    /// failed send that may be retried) or a valid address still in
    /// <see cref="Pending"/>.</summary>
    public bool HasUnsent
        => _invites.Exists(ToSend) || Split(Pending).Any(IsAddress);

    private static bool ToSend(TeammateInvite invite)
        => invite.State == InviteState.Pending
           || (invite.State == InviteState.Failed && invite.Retryable);

    /// <summary>
    /// Comma, semicolon and any whitespace all separate addresses, so pasted lists split into
    /// single entries.
    /// </summary>
    static readonly char[] Separators = [',', ';', ' ', '\t', '\r', '\n'];

    public bool AnyInvited => _invites.Exists(i => i.State == InviteState.Invited);
    public int FailedCount => _invites.Count(i => i.State == InviteState.Failed);

    /// <summary>Raised after a round of sending with its tallies and whether it was a
    /// retry.</summary>
    public event Action<InviteBatch> Sent;

    /// <summary>Turns every address in <see cref="Pending"/> that doesn't already have an
    /// entry into one, and leaves in <see cref="Pending"/> only what won't parse as
    /// one.</summary>
    public void AddPending()
    {
        var all = Split(Pending).ToList();
        foreach (var address in all.Where(e => IsAddress(e) && !Has(e)))
            _invites.Add(new(address, InviteState.Pending));

        // Only unparsable text goes back into Pending, joined with ", " so the user can correct
        // it; an empty Pending yields an empty Invalid.
        Invalid = [.. all.Where(e => !IsAddress(e))];
        Pending = string.Join(", ", Invalid);
    }

    public void Remove(string address)
        => _invites.RemoveAll(i => string.Equals(i.Address, address, StringComparison.OrdinalIgnoreCase));

    /// <summary>Sends every entry that needs one — fresh or a failed one that may be
    /// retried — one at a time, each with its own answer.</summary>
    public async Task SendAsync(Func<string, Task<WorkspaceInviteResult>> invite, Action changed = null)
    {
        // Folds any still-typed addresses into the list first, so a send never skips what sits in
        // the input box.
        AddPending();
        // The addresses are copied up front because SendOneAsync replaces entries in _invites
        // while the loop runs.
        var recipients = _invites.Where(ToSend).Select(i => i.Address).ToList();
        // With nothing to send no round is reported, so Sent never fires with zero requested.
        if (recipients.Count == 0) return;
        var ends = new List<CallEnd>();
        // Invites go out strictly one after another, each updating its own entry before the next
        // starts.
        foreach (var address in recipients)
            ends.Add(await SendOneAsync(address, invite, changed));
        Sent?.Invoke(BatchOf(ends, false));
    }

    /// <summary>Sends one failed invite again on its own and reports that attempt as its
    /// own round.</summary>
    public async Task RetryAsync(string address, Func<string, Task<WorkspaceInviteResult>> invite, Action changed = null)
    {
        // An address removed meanwhile is ignored and raises no Sent event.
        if (!Has(address)) return;
        var ends = new List<CallEnd>(1);
        ends.Add(await SendOneAsync(address, invite, changed));
        Sent?.Invoke(BatchOf(ends, true));
    }

    private static InviteBatch BatchOf(List<CallEnd> ends, bool retry) => new(
        ends.Count,
        ends.Count(e => e is CallEnd.Invited),
        ends.Count(e => e is not CallEnd.Invited),
        ends.Count(e => e is CallEnd.ServiceFailed),
        retry);

    enum CallEnd { Invited, Refused, ServiceFailed }

    async Task<CallEnd> SendOneAsync(string address, Func<string, Task<WorkspaceInviteResult>> invite, Action changed)
    {
        Set(address, InviteState.Sending);
        changed?.Invoke();
        CallEnd end;
        try
        {
            var result = await invite(address);
            if (result.IsInvited)
            {
                Set(address, InviteState.Invited);
                end = CallEnd.Invited;
            }
            else
            {
                // A service failure shows the fixed ServiceFailure text and stays retryable; a
                // refusal keeps the server's own error and is not resent by SendAsync.
                Set(address, InviteState.Failed, result.IsServiceFailure ? ServiceFailure : result.Error, result.IsServiceFailure);
                end = result.IsServiceFailure ? CallEnd.ServiceFailed : CallEnd.Refused;
            }
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Set(address, InviteState.Failed, ServiceFailure, retryable: true);
            end = CallEnd.ServiceFailed;
        }
        // Invoked both before and after the call so the screen shows the Sending state while the
        // request is in flight.
        changed?.Invoke();
        return end;
    }

    private bool Has(string address)
        => _invites.Exists(i => string.Equals(i.Address, address, StringComparison.OrdinalIgnoreCase));

    private void Set(string address, InviteState state, string reason = null, bool retryable = false)
    {
        var index = _invites.FindIndex(i => string.Equals(i.Address, address, StringComparison.OrdinalIgnoreCase));
        // Records are replaced with a copy rather than mutated; an address not in the list is
        // silently ignored.
        if (index >= 0) _invites[index] = _invites[index] with { State = state, Reason = reason, Retryable = retryable };
    }

    /// <remarks>Teammates are often typed as a comma-separated list; <c>;</c> and whitespace
    /// are taken as equally good separators.</remarks>
    internal static IEnumerable<string> Split(string text)
        => text.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    internal static bool IsAddress(string entry)
    {
        if (!System.Net.Mail.MailAddress.TryCreate(entry, out var address))
            return false;
        // MailAddress.TryCreate accepts a dotless host (foo@bar) -- that's a valid
        // address by RFC 5321, but useless as an invite target, and the button must not
        // enable for it just because nothing rejects it.
        return string.Equals(address.Address, entry, StringComparison.Ordinal)
            && address.Host.Contains('.', StringComparison.Ordinal)
            && !address.Host.EndsWith('.');
    }
}

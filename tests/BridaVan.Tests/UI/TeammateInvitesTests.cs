using BridaVan.Shared.Models;
using BridaVan.UI.Components.Onboarding;
using Xunit;

namespace BridaVan.Tests.UI;

public class TeammateInvitesTests
{
    [Fact]
    public async Task Sends_each_typed_address_once_and_keeps_only_service_failures_for_a_resend()
    {
        // Semicolons, commas and spaces all separate addresses, and ann appears twice.
        var invites = new TeammateInvites { Pending = "ann@example.com; bob@example.com, carl@localhost  dora@example.com ann@example.com" };
        InviteBatch? batch = null;
        invites.Sent += b => batch = b;
        var asked = new List<string>();

        await invites.SendAsync(address =>
        {
            asked.Add(address);
            // Each outcome is covered: an invite, a 409 refusal with a reason, and a thrown call
            // failure.
            return Task.FromResult(address switch
            {
                "bob@example.com" => WorkspaceInviteResult.Refused(409, "Already a member"),
                "dora@example.com" => throw new HttpRequestException("offline"),
                _ => WorkspaceInviteResult.Invited,
            });
        });

        // A host without a dot is no invite target and stays typed; the repeated address is sent once.
        Assert.Equal(["ann@example.com", "bob@example.com", "dora@example.com"], asked);
        Assert.Equal("carl@localhost", invites.Pending);
        // Three addresses went out: ann invited, bob refused, dora failed.
        Assert.Equal(new InviteBatch(3, 1, 2, 1, false), batch);
        Assert.Equal("Already a member", invites.Invites.Single(i => i.Address == "bob@example.com").Reason);
        // A thrown call keeps the fixed ServiceFailure reason, not the exception's message.
        Assert.Equal(TeammateInvites.ServiceFailure, invites.Invites.Single(i => i.Address == "dora@example.com").Reason);

        // The refusal stays as it is; only the failed call goes out again.
        invites.Pending = "";
        asked.Clear();
        await invites.SendAsync(address => { asked.Add(address); return Task.FromResult(WorkspaceInviteResult.Invited); });
        Assert.Equal(["dora@example.com"], asked);
        Assert.Equal(1, invites.FailedCount);
        // Nothing typed or failed is left to send after the resend.
        Assert.False(invites.HasUnsent);
    }
}

namespace BridaVan.Projects.Devices;

/// Whether a destructive change may proceed, and how it asks.
///
/// A remote runner needs a person at the screen before it creates, updates, or
/// deletes a device: the agent that asked also decides what to ask, so its own
/// request is not enough to carry out a destructive step on the user's device.
public sealed record UserApproval(
    bool CanAskTheUser,
    Func<string, CancellationToken, Task> ConfirmAsync);

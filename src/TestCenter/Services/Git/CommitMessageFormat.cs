namespace BridaVan.TestCenter.Services.Git;

/// <summary>The commit message formats a user can pick; <see cref="CommitMessageFormats"/> holds each one's texts.</summary>
public enum CommitMessageFormat
{
    ConventionalCommits,
    Angular,
    TicketDriven,
    GitStandard,
    Emoji,
    Custom,
}

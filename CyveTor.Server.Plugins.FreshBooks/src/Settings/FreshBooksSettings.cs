/*
 * Immutable options record: starting tags, display filters, sync flag, business and account
 * identifiers.
 */
namespace CyveTor.Server.Plugins.FreshBooks.Settings;

public record FreshBooksSettings(
    string[] StartingTags,
    bool ShowCompletedProjects,
    int? ResolvedWithinDays,
    bool AssignedOnly,
    bool ShowClientName,
    bool SyncToFreshBooks,
    int BusinessId,
    string AccountId
);

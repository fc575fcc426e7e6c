namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Sent after a user is saved or deleted. UserBeforeSave is null for a new user, UserAfterSave is null
/// for a deleted one.
/// </summary>
public record UserSaved(ServerUser? UserBeforeSave, ServerUser? UserAfterSave);

/*
 * Manages the server's user records. It creates or fetches users from user sources, locks and
 * unlocks them, resets passwords, changes email and primary team, deactivates and deletes users,
 * and checks which operations a current user may perform on other users. Users go in as
 * IUserSource values, which CreateUserSource builds, and come back as ServerUser. Every async
 * method here accepts an optional cancellation token.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public interface IUserService
{
	/// <summary>
	/// Only the username is required; the display name, password, token and each secret default to
	/// null when not given.
	/// </summary>
	IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null);

	bool CanEditUsers { get; }

	Task DeleteAsync(int userId, CancellationToken cancellationToken = default);
	Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken = default);
	Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken = default);
	Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken = default);
	/// <summary>
	/// Takes many sources at once and returns the users as an array, whereas the single-source form
	/// returns a GetOrCreateUserResult.
	/// </summary>
	Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> user, CancellationToken cancellationToken = default);
	Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource user, CancellationToken cancellationToken = default);
	Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken = default);
	Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken = default);
	Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default);
	Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default);
	Task<ServerUser> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken = default);
	Task<ServerUser> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken = default);
	Task<ServerUser> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken = default);
	Task<ServerUser> GetAsync(IUserSource user, CancellationToken cancellationToken = default);
	Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken = default);
	Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken = default);
	Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default);
	Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken = default);
	Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default);
	/// <summary>
	/// Returns a dictionary keyed by int that holds, for each given user, the set of operations
	/// allowed to the current user. CheckAllowedOperationsAsync instead tests one operation on one
	/// user and returns a bool.
	/// </summary>
	Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
	Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default);
}

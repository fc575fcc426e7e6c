/*
 * Serves the server's user management: checking whether an operation on a user is allowed,
 * creating local "CyveTor" accounts, changing a user's email and deactivating users. The
 * permission check and account creation both call IsUserCountBelowLicenseLimitAsync, so the
 * licence limit shapes both what is offered and what is stored. Every change is made by a
 * ServerUser method whose returned value is reassigned and then written with
 * _userDatabase.SaveAsync.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
	public async Task<bool> IsActionAllowed(
		int currentUserId,
		ServerUser user,
		ServerUserOperation serverUserOperation,
		CancellationToken cancellationToken)
	{
		var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
		var canAddNewUser = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
		// The allowed set depends on the authentication type, on who is acting and on whether
		// another user fits under the licence limit.
		var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, canAddNewUser));

		return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
	}

	public async Task<ServerUser> CreateUserAsync(
		IUserSource cyveTorUser,
		CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.CreateUserAsync");
		
		// The cast throws InvalidCastException for any IUserSource that is not a CyveTorUser.
		var cyveTorUserTyped = (CyveTorUser)cyveTorUser;
		// LockSecret is the value hashed into the stored password below, so an empty one is
		// rejected here.
		if(string.IsNullOrEmpty(cyveTorUserTyped.LockSecret) ||
		   string.IsNullOrEmpty(cyveTorUserTyped.Username) ||
		   cyveTorUserTyped.ValidateEmail() == false)
		{
			throw new ArgumentException("CreateUser arguments are invalid or missing.");
		}

		var passwordHash = PasswordHasher.Hash(cyveTorUserTyped.LockSecret);

		var newUser = ServerUser.CreateNew(
			"CyveTor",
			cyveTorUserTyped.UserKey,
			cyveTorUserTyped.Username,
			cyveTorUserTyped.DisplayName,
			null,
			null,
			null,
			null,
			passwordHash);

		var canAddUser =
			await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

		// Over the limit the user is still saved, but archived rather than active.
		if(canAddUser == false)
		{
			newUser = newUser.Archive();
		}

		var user = await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
		return user;
	}

	public async Task ChangeUserEmailAsync(
		int userId,
		string email,
		CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.ChangeUserEmailAsync");
		
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
		// SingleOrDefault throws if more than one user matches the id.
		var updatedServerUser = users.SingleOrDefault();
		if(updatedServerUser == null)
		{
			throw new NotFoundException($"User with id {userId} could not be found.");
		}

		switch(updatedServerUser.UserType)
		{
			case "CyveTor":
				// The email fills the first and third arguments, which the Windows branch fills
				// with Username and UserKey, so for CyveTor users the email also serves as login
				// and key.
				updatedServerUser = updatedServerUser.Update(
					email,
					updatedServerUser.Name,
					email,
					null);
				break;
			case "Windows":
				updatedServerUser = updatedServerUser.Update(
					updatedServerUser.Username,
					updatedServerUser.DisplayName,
					updatedServerUser.UserKey,
					email);
				break;
			// A user that exists but has another type is reported as not found.
			default: throw new UserNotFoundException();
		}

		if(updatedServerUser.Password != null)
		{
			// The existing password hash is kept and two newly generated tokens are hashed and
			// attached.
			var passwordConfirmationUid = PasswordHasher.Hash(_tokenGenerator.Generate());
			var passwordConfirmationToken = PasswordHasher.Hash(_tokenGenerator.Generate());
			updatedServerUser = updatedServerUser.ResetPasswordHard(updatedServerUser.Password, passwordConfirmationUid,
				passwordConfirmationToken);
		}

		// CancellationToken.None means that, once the update is built, the caller's token cannot
		// stop the save.
		await _userDatabase.SaveAsync(updatedServerUser, CancellationToken.None).ConfigureAwait(false);
		_logger.LogInformation("User updated: {UserId},{UserKey},{Username}", updatedServerUser.UserId, updatedServerUser.UserKey, updatedServerUser.Username);
	}

	public async Task<ServerUser?> DeactivateUserAsync(
		ServerUser serverUser,
		CancellationToken cancellationToken)
	{
		var users = await _userDatabase.GetAsync(
			UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
			cancellationToken).ConfigureAwait(false);

		// A null return tells the caller that no user has this type and key.
		var potentialUser = users.SingleOrDefault();
		if(potentialUser == null)
		{
			return null;
		}

		var archivedUser = potentialUser.Deactivate();
		var user = await _userDatabase.SaveAsync(archivedUser, cancellationToken).ConfigureAwait(false);
		return user;
	}
}

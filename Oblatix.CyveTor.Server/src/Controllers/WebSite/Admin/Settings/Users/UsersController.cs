/*
 * An ASP.NET Core controller under "ui-api/users" that lets an administrator list, look up,
 * create, rename, delete, archive, restore and lock users, change their email and send them
 * activation mail. Most actions that change users first check userService.CanEditUsers and return
 * an empty or null result when it is false, then assert an operation on the caller's token, mostly
 * EditTeams. Lock secrets are kept encrypted on the user and are decrypted only to build the
 * set-password URL that goes back to the caller. Allowed operations are worked out relative to the
 * calling user, so the same user can show different actions to different admins.
 */
using System.Security;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Roles;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.UserAccountMail;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Users;

/// <summary>
/// The only state is the set of services injected through the primary constructor.
/// </summary>
[Route("ui-api/users")]
public class UsersController(
	ServerRoleDatabase serverRoleDatabase,
	IUserService userService,
	IUserDatabase userDatabase,
	TeamDatabase teamDatabase,
	IAuthorizationTokenAccessor authorizationTokenAccessor,
	TokenGenerator tokenGenerator,
	UserCache userCache,
	MailUrlBuilder mailUrlBuilder,
	IUserAccessor userAccessor,
	GlobalAppSettings globalAppSettings,
	TranslationCache translationCache,
	UserAccountMail userAccountMail,
	ResourceService resourceService) : Controller
{
	[Authorize]
	[HttpGet]
	[Route("")]
	public async Task<object> Get()
	{
		// Listing needs ViewUsers, while the other actions ask for EditTeams or EditServerRoles.
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewUsers);

		ServerUser[] users = (await userDatabase.GetAllUsersAsync()).Where(su => !su.Deleted).ToArray();

		// Operations for all listed users are fetched in one batch and then read by each user's id
		// when the models are built.
		var allowedOperationsByUser = await userService.GetAllowedOperationsAsync(users, userAccessor.User.UserId);

		// Teams are keyed by id so a user's primary team name can be looked up, and so the keys
		// can later be turned into resource keys.
		var teamById = (await teamDatabase.GetAllAsync()).ToDictionary(t => t.TeamId);

		// The list never carries a lock URL. teamName is null when the user has no primary team or
		// that team id is not among the loaded teams.
		var viewModelByUserId = users.ToDictionary(u => u.UserId, u => UsersHandler_UserModel.Create(
			userId: u.UserId,
			username: u.Username,
			email: u.Email,
			displayName: u.DisplayName,
			lockUrl: null,
			teamName: !u.PrimaryTeamId.HasValue ? null : teamById.GetValueOrDefault(u.PrimaryTeamId.Value)?.Name,
			activeStatus: u.ActiveStatus,
			userType: u.UserType,
			mailError: u.MailError,
			userAccessor.User.UserId,
			operations: allowedOperationsByUser[u.UserId]));

		// Teams are walked in name order, so each user's Teams list ends up alphabetical. The
		// Contains check keeps a name from appearing twice, for example when two teams share a
		// name.
		foreach (var team in teamById.Values.OrderBy(t => t.Name))
		{
			foreach (var member in team.Members)
			{
				if (!viewModelByUserId[member.UserId].Teams.Contains(team.Name))
				{
					viewModelByUserId[member.UserId].Teams.Add(team.Name);
				}
			}
		}

		// Names are fetched for every team resource plus the server resource, because role
		// memberships can sit on either.
		var resourceNames = await resourceService.GetResourceNamesAsync(
			 [.. teamById.Keys.Select(ResourceKey.Team), ResourceKey.Server]);

		var translation = await translationCache.GetTranslationAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);

		var serverRoleMembers = await serverRoleDatabase.GetServerRoleMembersAsync(CancellationToken.None);

		foreach (var serverRoleMember in serverRoleMembers)
		{
			// A membership is skipped if its member is not in the list, such as a deleted user, or
			// if its resource has no known name. Otherwise a label built from the resource name,
			// role id and translation is added.
			if (viewModelByUserId.TryGetValue(serverRoleMember.MemberId, out var model)
			 && resourceNames.TryGetValue(serverRoleMember.ResourceRoleKey.ResourceKey, out var resourceName))
			{
				model.Roles.Add(ResourceRoleHelper.GetResourceRoleName(resourceName, serverRoleMember.ResourceRoleKey.RoleId, translation));
			}
		}

		return viewModelByUserId.Values.ToArray();
	}

	[Authorize]
	[HttpPost]
	[Route("renameUser")]
	public async Task RenameUser(int userId, string name)
	{
		if (!userService.CanEditUsers)
		{
			return;
		}

		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		var user = (await userDatabase.GetUsersAsync(default, userId)).SingleOrDefault();

		if (user != null)
		{
			// Only the display name changes, and the username and key are written back unchanged.
			// A null name is stored as an empty string.
			await userDatabase.SaveAsync(user.Update(username: user.Username, displayName: name ?? string.Empty, userKey: user.UserKey));
		}
	}

	[Authorize]
	[HttpPost]
	[Route("delete")]
	public async Task Delete(int userId)
	{
		if (!userService.CanEditUsers)
		{
			return;
		}

		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		await userService.DeleteAsync(userId);
	}

	[Authorize]
	[HttpPost]
	[Route("create")]
	public async Task<IActionResult> Create(string username, string name, int roleId)
	{
		if (!userService.CanEditUsers)
		{
			return new ObjectResult(null);
		}

		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		// roleId must match a ServerRole that has a DisplayOrder, which is the same set GetRoles
		// returns. Any other id, like an empty username or name, gets a null result and creates
		// nothing.
		if (string.IsNullOrEmpty(username)
		 || string.IsNullOrEmpty(name)
		 || ServerRole.All.Where(r => r.DisplayOrder.HasValue).All(r => r.ServerRoleId != roleId))
		{
			return new ObjectResult(null);
		}

		var defaultRoleId = globalAppSettings.GetSnapshot().GetPermissionsDefaultServerRoleId();

		// A fresh token becomes the lock secret for the new user, so it starts locked until a
		// password is set through the returned URL.
		var cyveTorUser = userService.CreateUserSource(username, name, lockSecret: tokenGenerator.Generate());
		// Validation runs before anything is stored, so a source that fails it leaves no user
		// behind.
		if (!cyveTorUser.ValidateEmail())
		{
			return new ObjectResult(null);
		}

		var user = await userService.CreateUserAsync(cyveTorUser);

		// A user given the configured default role gets no explicit server role membership. Any
		// other valid role is added as a membership on the server resource.
		if (roleId != defaultRoleId)
		{
			await serverRoleDatabase.AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, roleId), default, user.UserId);
		}

		var allowedOperations = await userService.GetAllowedOperationsAsync(user, userAccessor.User.UserId);
		// The stored LockSecret is encrypted, so it is decrypted to build the set-password URL
		// that this response carries.
		var decryptedSecret = EncryptionHelper.Decrypt(user.LockSecret);

		return new ObjectResult(UsersHandler_UserModel.Create(user.UserId, user.Username, user.Email, user.DisplayName, lockUrl: mailUrlBuilder.GetSetPasswordUrl(decryptedSecret), teamName: null, activeStatus: user.ActiveStatus, userType: user.UserType, mailError: user.MailError, userAccessor.User.UserId, operations: allowedOperations));
	}

	[Authorize]
	[HttpPost]
	[Route("sendActivationMail")]
	public async Task<IActionResult> SendActivationMail(int userId)
	{
		if (!userService.CanEditUsers)
		{
			return new ObjectResult(null);
		}

		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		// A null email setting means mailing is not configured. The request is then rejected with
		// a SecurityException rather than a result.
		if (globalAppSettings.GetSnapshot().GetEmail() == null)
		{
			throw new SecurityException("Send activation mail was requested but mailing is disabled.");
		}

		var user = (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId))).SingleOrDefault();

		// A user that is missing, or has no lock secret, cannot be mailed a link, so both cases
		// throw.
		if (user?.LockSecret == null)
		{
			throw new SecurityException("Send activation mail was requested but user is not locked.");
		}

		var decryptedSecret = EncryptionHelper.Decrypt(user.LockSecret);

		// The status picks the mail. Inactive gets an activation mail and PasswordRestNeeded gets
		// a reset mail for a locked user. Any other status throws.
		switch (user.ActiveStatus)
		{
			case ServerUserStatus.Inactive:
				await userAccountMail.SendActivationMailAsync(user.UserId, user.Username, decryptedSecret, CancellationToken.None);
				break;
			case ServerUserStatus.PasswordRestNeeded:
				await userAccountMail.SendPasswordResetMailForLockedUserAsync(user.UserId, user.Username, decryptedSecret, CancellationToken.None);
				break;
			default:
				throw new SecurityException("Send activation mail was requested but user has invalid status.");
		}

		return new StatusCodeResult(200);
	}

	[Authorize]
	[HttpGet]
	[Route("getByUsername")]
	public async Task<IActionResult> GetByUsername(string username)
	{
		// Unlike the editing actions, this lookup does not check CanEditUsers.
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		if (string.IsNullOrEmpty(username))
		{
			return new ObjectResult(null);
		}

		var user = await userService.GetAsync(userService.CreateUserSource(username));
		if (user == null)
		{
			return new ObjectResult(null);
		}

		var allowedOperations = await userService.GetAllowedOperationsAsync(user, userAccessor.User.UserId);

		// A lock URL is included only when the user still has a lock secret.
		return new ObjectResult(UsersHandler_UserModel.Create(
				user.UserId,
				user.Username,
				user.Email,
				user.DisplayName,
				string.IsNullOrEmpty(user.LockSecret) ? null : mailUrlBuilder.GetSetPasswordUrl(EncryptionHelper.Decrypt(user.LockSecret)),
				teamName: null,
				activeStatus: user.ActiveStatus,
				userType: user.UserType,
				mailError: user.MailError,
				userAccessor.User.UserId,
				operations: allowedOperations));
	}

	[Authorize]
	[HttpGet]
	[Route("getRoles")]
	public async Task<object> GetRoles()
	{
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		var defaultRoleId = globalAppSettings.GetSnapshot().GetPermissionsDefaultServerRoleId();
		var translation = await translationCache.GetTranslationAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);

		// The filter matches the role check in Create. The default role's translated name gets a "
		// (default)" suffix, and IsDefault is true for it and null, not false, for all the others.
		return ServerRole.All
			.Where(r => r.DisplayOrder.HasValue)
			.Select(r => new RoleModel
			{
				RoleId = r.ServerRoleId.ToString(),
				Name = r.ServerRoleId == defaultRoleId
					? translation.Mapper.GetValueOrDefault($"administration.permissions.{ServerRole.Get(r.ServerRoleId).TranslationKey}") + " (default)"
					: translation.Mapper.GetValueOrDefault($"administration.permissions.{ServerRole.Get(r.ServerRoleId).TranslationKey}"),
				Users = null,
				IsDefault = r.ServerRoleId == defaultRoleId ? true : null
			})
			.ToArray();
	}

	[Authorize]
	[HttpPost]
	[Route("resetpassword")]
	public async Task<IActionResult> ResetPassword(int userId)
	{
		if (!userService.CanEditUsers)
		{
			return new ObjectResult(null);
		}

		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		// The user is read from the cache, not from the database.
		var user = userCache.Get(userId);
		if (user == null)
		{
			return new ObjectResult(null);
		}

		var lockSecret = tokenGenerator.Generate();

		// LockUserAsync gets a new source holding the current username, display name and the fresh
		// secret. A null result ends the request with a null body.
		user = await userService.LockUserAsync(new CyveTorUser(user.Username, user.DisplayName, LockSecret: lockSecret));
		if (user == null)
		{
			return new ObjectResult(null);
		}

		var allowedOperations = await userService.GetAllowedOperationsAsync(user, userAccessor.User.UserId);

		// The URL is built from the plain secret generated above, so no decryption is needed here,
		// unlike in Create and GetByUsername.
		return new ObjectResult(UsersHandler_UserModel.Create(user.UserId, user.Username, user.Email, user.DisplayName, lockUrl: mailUrlBuilder.GetSetPasswordUrl(lockSecret), teamName: null, activeStatus: user.ActiveStatus, userType: user.UserType, mailError: user.MailError, userAccessor.User.UserId, operations: allowedOperations));
	}

	[HttpPost]
	[Authorize]
	[Route("changeEmail")]
	public async Task<IActionResult> ChangeUserEmail(int userId, string email, CancellationToken cancellationToken)
	{
		// The authentication type is checked before authorization, so with OpenID Connect every
		// caller gets 403.
		var globalAppSettingsSnapshot = globalAppSettings.GetSnapshot();

		// Changing the email change is not allowed when OpenID Connect authentication is enabled.
		if (globalAppSettingsSnapshot.AuthenticationType() == "OpenIdConnect")
		{
			return new StatusCodeResult(403);
		}

		// Email changes need EditServerRoles and do not check CanEditUsers.
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerRoles);

		await userService.ChangeUserEmailAsync(userId, email, cancellationToken);

		return new StatusCodeResult(200);
	}

	[Authorize]
	[HttpPost]
	[Route("archiveUser")]
	public async Task ArchiveUser(int userId, bool keepUserAsAdministrator)
	{
		if (!userService.CanEditUsers)
		{
			return;
		}

		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		var user = (await userDatabase.GetUsersAsync(default, userId)).SingleOrDefault();

		// Archiving needs both an existing user and the Archive operation for that user relative
		// to the caller. If either is missing, nothing happens and nothing is reported.
		if (user != null && await userService.CheckAllowedOperationsAsync(user, userAccessor.User.UserId, ServerUserOperation.Archive))
		{
			if (!keepUserAsAdministrator)
			{
				// Unless the caller asks to keep it, the user's Administrator membership on the
				// server is removed before the archived user is saved.
				await serverRoleDatabase.RemoveMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), default, user.UserId);
			}

			await userDatabase.SaveAsync(user.Archive());
		}
	}

	[Authorize]
	[HttpPost]
	[Route("restoreUserFromArchive")]
	public async Task RestorUserFromArchive(int userId)
	{
		if (!userService.CanEditUsers)
		{
			return;
		}

		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		var user = (await userDatabase.GetUsersAsync(default, userId)).SingleOrDefault();
		// Restoring mirrors archiving but checks Unarchive and saves the user through Activate. It
		// does not give back any role removed on archive.
		if (user != null && await userService.CheckAllowedOperationsAsync(user, userAccessor.User.UserId, ServerUserOperation.Unarchive))
		{
			await userDatabase.SaveAsync(user.Activate());
		}
	}

	[Authorize]
	[HttpGet]
	[Route("isUserCountBelowLicenseLimit")]
	public async Task<ActionResult> IsUserCountBelowLicenseLimit(int userId)
	{
		if (!userService.CanEditUsers)
		{
			// When editing is disabled this action returns Forbid rather than a null result.
			return Forbid();
		}

		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		var isAllowed = await userService.IsUserCountBelowLicenseLimitAsync();

		// The result is sent as a bare JSON boolean.
		return Json(isAllowed);
	}
}

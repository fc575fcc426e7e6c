/*
 * Defines the models the admin user pages send to the client, with Create flattening server-side
 * user data into one user record.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Users;

public class UsersHandler_GroupModel {
	public int    GroupId { get; set; }
	public string Title   { get; set; }
}

public class UsersHandler_RoleModel {
	public int    RoleId { get; set; }
	public string Title  { get; set; }
}

public record UsersHandler_UserModel (
	int          UserId,
	string       Username,
	string       Email,
	string       DisplayName,
	string       ActivationLink,
	List<string> Roles,
	List<string> Teams,
	string       PrimaryTeam,
	int?         ActiveStatus,
	string       UserType,
	bool         HasMailError,
	bool         IsCurrentUser,
	string[]     AllowedOperations
) {
	/// <summary>
	/// A null email becomes an empty string, and a null activeStatus stays null after the int?
	/// cast. HasMailError records only whether mailError was non-null and drops its text.
	/// IsCurrentUser compares ids, lockUrl is exposed as ActivationLink, Roles and Teams start as
	/// empty lists, and each operation is sent by its enum name.
	/// </summary>
	public static UsersHandler_UserModel Create (
		int                                 userId,
		string                              username,
		string                              email,
		string                              displayName,
		string                              lockUrl,
		string                              teamName,
		ServerUserStatus?                   activeStatus,
		string                              userType,
		string                              mailError,
		int                                 currentUserId,
		IReadOnlySet<ServerUserOperation> operations
	) {
		return new UsersHandler_UserModel (
			UserId: userId,
			Username: username,
			Email: email ?? string.Empty,
			DisplayName: displayName,
			ActivationLink: lockUrl,
			Roles: new List<string> (),
			Teams: new List<string> (),
			PrimaryTeam: teamName,
			ActiveStatus: (int?)activeStatus,
			UserType: userType,
			HasMailError: mailError != null,
			IsCurrentUser: userId == currentUserId,
			AllowedOperations: operations.Select (o => o.ToString ()).ToArray ()
		);
	}
}

/*
 * Describes one user row for the users settings views. Create turns raw fields into the record and
 * leaves the Roles and Teams lists empty for the caller to fill.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Users
{
	public record UsersHandler_UserModel
	(
		int UserId,
		string Username,
		string Email,
		string DisplayName,
		string ActivationLink,
		List<string> Roles,
		List<string> Teams,
		string PrimaryTeam,
		int? ActiveStatus,
		string UserType,
		bool HasMailError,
		bool IsCurrentUser,
		string[] AllowedOperations)
	{
		/// <summary>
		/// A null email becomes empty. Any non-null mailError, even an empty one, sets
		/// HasMailError. IsCurrentUser compares the ids, and operations are stored as their enum
		/// names.
		/// </summary>
		public static UsersHandler_UserModel Create(
			int userId,
			string username,
			string email,
			string displayName,
			string activationLink,
			string primaryTeam,
			int? activeStatus,
			string userType,
			string mailError,
			int currentUserId,
			IReadOnlySet<ServerUserOperation> allowedOperations)
		{
			return new UsersHandler_UserModel(
				userId,
				username,
				email ?? string.Empty,
				displayName,
				activationLink,
				new List<string>(),
				new List<string>(),
				primaryTeam,
				activeStatus,
				userType,
				mailError != null,
				userId == currentUserId,
				allowedOperations.Select(a => a.ToString()).ToArray()
			);
		}
	}
}

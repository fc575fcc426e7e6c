/*
 * Performs maintenance and password-reset operations for the user service, each inside a profiler
 * scope named after its method. The rename pass finds users of type User whose usernames collide
 * ignoring case, keeps one per group and suffixes the rest with "_old". Both reset paths load the
 * single user matching the caller's type and key, hash the new password, encrypt the token and
 * cookie secret, and save what the user's reset method returns. Only the plain reset first checks
 * the stored reset secret.
 */
using Oblatix.CyveTor.Server.Groups;
using Oblatix.CyveTor.Server.Mails;
using Oblatix.CyveTor.Server.Passwords;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Groups;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users {
	public partial class UserService : IUserService {

		public async Task RenameDuplicateUsernames(CancellationToken cancellationToken) {
			using var profiler = Profiler.Task(nameof(UserService) + "." + nameof(RenameDuplicateUsernames));

			var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
			// Grouping ignores case, so "Bob" and "bob" collide; only groups with two or more
			// entries are kept.
			var duplicates = users.Where(d => d.UserType == UserType.User).GroupBy(d => d.Username, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(w => w.Key, (d) => d.ToArray()).Where(d => d.Value.Length > 1);

			foreach (var (name, dupUsers) in duplicates) {
				var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.Find(name) : null;
				// Under Windows authentication, the user whose id matches the found Windows
				// account is kept; otherwise, or with no match, the group's first entry is kept.
				var activeUser = windowsUser != null ? dupUsers.SingleOrDefault(d => d.UserId == windowsUser.UserId) ?? dupUsers[0] : dupUsers[0];

				var count = 0;
				foreach (var user in dupUsers.Where(d => d != activeUser)) {
					// The first renamed user gets "_old", later ones "_old1", "_old2", and so on.
					// For example, three "bob" entries leave "bob", "bob_old" and "bob_old1". The
					// suffix goes onto each user's own casing.
					var newUsername = user.Username + "_old" + (count == 0 ? "" : count.ToString());
					await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey, null), cancellationToken).ConfigureAwait(false);
					ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
					count = count + 1;
				}
			}
		}

		public async Task<ServerUser> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken) {
			using var profiler = Profiler.Task(nameof(UserService) + "." + nameof(ResetPasswordAsync));
			if (String.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) || String.IsNullOrEmpty(cyveTorUser.Password)
				|| String.IsNullOrEmpty(cyveTorUser.Token) || String.IsNullOrEmpty(cyveTorUser.CookieSecret)) {
				throw new ArgumentException("ResetPassword arguments are missing.");
			}
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
			var user = users.SingleOrDefault();
			// Returns null when no user matches, the stored reset secret is null, or the decrypted
			// stored secret differs from the supplied one; SingleOrDefault throws if more than one
			// user matches.
			if (user is not { PasswordResetSecret: not null } || CyveTorEncryption.DecryptString(user.PasswordResetSecret) != cyveTorUser.PasswordResetSecret) {
				return null;
			}

			var passwordHash = _passwordHasher.HashPassword(cyveTorUser.Password);
			var token = CyveTorEncryption.EncryptString(cyveTorUser.Token);
			var cookieSecret = CyveTorEncryption.EncryptString(cyveTorUser.CookieSecret);

			var newUser = user.ResetPassword(passwordHash, token, cookieSecret);
			await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);

			return newUser;
		}

		public async Task<ServerUser> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken) {
			using var profiler = Profiler.Task(nameof(UserService) + "." + nameof(ResetPasswordHardAsync));
			// Unlike the plain reset, no reset secret is required or compared.
			if (String.IsNullOrEmpty(cyveTorUser.Password) || String.IsNullOrEmpty(cyveTorUser.Token)
				|| String.IsNullOrEmpty(cyveTorUser.CookieSecret)) {
				throw new ArgumentException("ResetPasswordHard arguments are missing.");
			}
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
			var user = users.SingleOrDefault();
			if (user == null) {
				return null;
			}

			var passwordHash = _passwordHasher.HashPassword(cyveTorUser.Password);
			var token = CyveTorEncryption.EncryptString(cyveTorUser.Token);
			var cookieSecret = CyveTorEncryption.EncryptString(cyveTorUser.CookieSecret);

			var newUser = user.ResetPasswordHard(passwordHash, token, cookieSecret);
			await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);

			return newUser;
		}
	}
}

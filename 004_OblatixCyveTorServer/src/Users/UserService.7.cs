/*
 * Clears stale password-reset requests by loading every user, keeping those with a reset secret
 * whose reset date is missing or more than one day old, and saving each with its reset removed.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.AspNetCore.Mvc.Views;
using Oblatix.CyveTor.Server.ClientConfigurationFiles;
using Oblatix.CyveTor.Server.Emails;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.PrivateContent.Resources;
using Oblatix.CyveTor.Server.Users.Organizations.User;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Collections.Generic;
using Oblatix.CyveTor.Shared.Emails;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Filters;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default)
        {
            using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
            {
                // Fetches every user and filters in memory, so the work grows with the total user
                // count.
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

                // A user with a secret but no date counts as expired; otherwise the age must
                // strictly exceed one day, so 30 hours (1.25 days) is removed while exactly 24
                // hours (1.0) is kept.
                var usersResetsEpired = users
                    .Where(a => a.PasswordResetSecret != null && (a.PasswordResetDate == null || TimeProviders.Clock.System.DateTimeNow().Subtract(a.PasswordResetDate!.Value).TotalDays > 1));

                foreach (var user in usersResetsEpired)
                {
                    // Saves run one at a time, each awaited before the next starts, and all fall
                    // inside the profiling scope.
                    await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}

/*
 * Carries two password policy limits for the admin settings view: the minimum length and the
 * minimum number of character groups.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models
{
    public class PasswordPolicyViewModel
    {
        public int MinPasswordLength { get; }

        public int MinPasswordCharacterGroups { get; }

        public PasswordPolicyViewModel(int minPasswordLength, int minPasswordCharacterGroups)
        {
            MinPasswordLength = minPasswordLength;
            MinPasswordCharacterGroups = minPasswordCharacterGroups;
        }

        /// <summary>
        /// Reads both limits from the settings snapshot, so the view shows whatever values that
        /// snapshot holds.
        /// </summary>
        public static PasswordPolicyViewModel CreateFromSettings(IGlobalAppSettingsSnapshot settingsSnapshot)
        {
            return new PasswordPolicyViewModel(
                settingsSnapshot.GetPasswordPolicyMinLength(),
                settingsSnapshot.GetPasswordPolicyMinCharacterGroups());
        }
    }
}

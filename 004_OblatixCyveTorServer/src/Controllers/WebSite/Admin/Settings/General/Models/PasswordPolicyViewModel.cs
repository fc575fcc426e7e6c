/*
 * Holds two read-only password policy limits, the minimum length and the minimum number of
 * character groups. CreateFromSettings fills them by reading each limit from a global settings
 * snapshot.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public class PasswordPolicyViewModel
{
    public int MinPasswordLength { get; }
    
    public int MinPasswordCharacterGroups { get; }

    public PasswordPolicyViewModel(int minPasswordLength, int minPasswordCharacterGroups)
    {
        MinPasswordLength = minPasswordLength;
        MinPasswordCharacterGroups = minPasswordCharacterGroups;
    }

    public static PasswordPolicyViewModel CreateFromSettings(IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        return new PasswordPolicyViewModel(
            settingsSnapshot.GetPasswordPolicyMinLength(),
            settingsSnapshot.GetPasswordPolicyMinCharacterGroups());
    }
}

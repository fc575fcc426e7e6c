using System.Globalization;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The built-in defaults below every settings source.
/// </summary>
public static class DefaultAppSettings
{
    public const int DefaultPortNumber = 8080;

    public static DynamicSettings Create() =>
        DynamicSettings.Empty
            .Update("web.host.portNumber", DefaultPortNumber)
            .Update("web.host.protocol", "http")
            // Users with no role of their own get the regular user's rights (ServerRole 4).
            .Update("permissions.defaultServerRoleId", 4)
            .Update("passwordPolicy.minLength", 8)
            .Update("passwordPolicy.minCharacterGroups", 3)
            // No user has work times of their own until an administrator sets some.
            .Update("workTime.custom", Array.Empty<object>())
            // The server's own work time defaults (as the legacy server settings had them): eight
            // expected hours a day, presence required from 09:30 to 15:30.
            .Update("workTime.expectedWorkHours", new { enabled = true, hours = 8.0 })
            .Update("workTime.requiredPresence", new { enabled = true, startTimeOfDay = new TimeOnlySeconds(9, 30, 0), endTimeOfDay = new TimeOnlySeconds(15, 30, 0) })
            // The decimal separator of the server's culture, as the legacy server settings had it.
            .Update("display.decimalSeparator", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
}

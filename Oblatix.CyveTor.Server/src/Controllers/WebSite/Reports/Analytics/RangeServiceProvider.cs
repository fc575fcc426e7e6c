/*
 * Builds a RangeService from one snapshot of the global settings, turning the date keys of the
 * work-free and additional-work-day maps into sets.
 */
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public class RangeServiceProvider
{
    private readonly GlobalAppSettings _globalAppSettings;

    public RangeServiceProvider(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public RangeService Create()
    {
        IGlobalAppSettingsSnapshot globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
        // ToHashSet copies the keys, so a created RangeService keeps the dates as read during that
        // call.
        var workFreeDates = globalAppSettingsSnapshot.GetWorkFreeDays().Keys.ToHashSet();
        var additionalWorkDays = globalAppSettingsSnapshot.GetAdditionalWorkDays().Keys.ToHashSet();
        return new RangeService(workFreeDates, additionalWorkDays);
    }
}

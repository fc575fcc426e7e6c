/*
 * Groups the work-free days to save with the selected country and manual-entry years.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public record SaveWorkFreeDaysModel(
    WorkFreeDayModel[] Days,
    WorkFreeDaysController.WorkFreeDaysCountryModel? SelectedCountry,
    int[] ManualEntryYears);

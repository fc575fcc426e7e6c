/*
 * Groups the days, the selected country and the manual-entry years from one save.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public record SaveWorkFreeDaysModel(WorkFreeDayModel[] Days, WorkFreeDaysController.WorkFreeDaysCountryModel SelectedCountry, int[] ManualEntryYears);

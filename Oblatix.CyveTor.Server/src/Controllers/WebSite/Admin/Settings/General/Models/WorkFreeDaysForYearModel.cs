/*
 * Holds a year's work-free days as string models, plus response error text.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public record WorkFreeDaysForYearModel(WorkFreeDaysController.WorkFreeDayStringModel[] WorkFreeDays, string ResponseError);

/*
 * Returns one year's work-free days as string models, with an optional error message.
 */
using static Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.WorkFreeDaysController;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public record WorkFreeDaysForYearModel(WorkFreeDayStringModel[] WorkFreeDays, string? ResponseError);

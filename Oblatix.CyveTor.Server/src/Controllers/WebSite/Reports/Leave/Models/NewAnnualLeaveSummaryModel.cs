/*
 * Pairs a work-day count with the annual leave days exceeded.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models
{
    public record NewAnnualLeaveSummaryModel(decimal WorkDays, decimal AnnualLeaveDaysExceeded);
}

/*
 * Response shapes for the yearly listing; carry-over expiry and days are null when a record has no
 * carry-over.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

public record GetAllAnnualLeaveForYearResponse(AnnualLeaveModel[] AnnualLeaves);

public record AnnualLeaveModel(int Id, int Year, AnnualLeaveUserModel User, decimal NumberOfDays, DateOnly? CarryOverExpirationDate, decimal? CarryOverDays);

public record AnnualLeaveUserModel(int Id, string? Username, string? DisplayName);

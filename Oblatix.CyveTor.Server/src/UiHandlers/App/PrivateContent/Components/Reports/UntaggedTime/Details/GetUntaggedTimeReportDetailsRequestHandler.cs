/*
 * Builds the untagged-time detail report. It loads all users and reads daily work summaries per
 * user, including tagged times, through a team and user timeline filter. It then narrows the days
 * to the requested weekdays and, optionally, to days that have untagged time. Each remaining day
 * becomes a row with its day type, leave type, computer usage and untagged hours. The response
 * holds these rows, their untagged-hour total and the number of days with untagged time.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.UntaggedTime.Details;

public class GetUntaggedTimeReportDetailsRequestHandler : IRequestHandler<GetUntaggedTimeReportDetailsRequest, GetUntaggedTimeReportDetailsResponse>
{
   private readonly DayWorkSummaryReader _dayWorkSummaryReader;
   private readonly IUserDatabase _userDatabase;
   private readonly TimelineFilterFactory _timelineFilterFactory;

   public GetUntaggedTimeReportDetailsRequestHandler(
      DayWorkSummaryReader dayWorkSummaryReader,
      IUserDatabase userDatabase,
      TimelineFilterFactory timelineFilterFactory)
   {
      _dayWorkSummaryReader = dayWorkSummaryReader;
      _userDatabase = userDatabase;
      _timelineFilterFactory = timelineFilterFactory;
   }

   public async Task<GetUntaggedTimeReportDetailsResponse> Handle(GetUntaggedTimeReportDetailsRequest request, CancellationToken cancellationToken)
   {
      // Users are keyed by UserId so summary keys can be resolved. ToDictionary throws on a
      // duplicate UserId, and the indexer in the later lookup throws if a summary key has no
      // matching user.
      var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId);

      // Tag timelines are read too, since untagged time is computer usage less tagged time. Team
      // and user selection travels in the filter, which is built for the ViewTimelines operation.
      var workSummaryReaderQuery = DayWorkSummaryQuery.GroupByUser(request.From, request.To, includeTaggedTimes: true) with
      {
         Filter = await _timelineFilterFactory.CreateAsync(Operation.ViewTimelines,
               TimelineFilterUiFactory.CreateTimelineFilters(request.TeamId, request.UserIds),
            false, cancellationToken)
      };

      var intermediateResult = await _dayWorkSummaryReader.GetAsync(workSummaryReaderQuery, cancellationToken);
      // Null means no weekday filter, and every day is kept. A HashSet gives a cheap Contains
      // check per row.
      var daysOfWeek = AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek)?.ToHashSet();
      // Any non-default value limits rows to days whose untagged time is above zero.
      var untaggedDaysOptions = (UntaggedDaysOptions) request.UntaggedDays;

      var rowsByUsers = intermediateResult.ToDictionary(kv => users[kv.Key], kv => daysOfWeek != null ? kv.Value.Where(v => daysOfWeek.Contains(v.Date.DayOfWeek)).ToArray() : kv.Value);

      var result = rowsByUsers
         .SelectMany(kv => (untaggedDaysOptions != default ? kv.Value.Where(v => v.UntaggedTime.TotalSeconds > 0) : kv.Value).Select(dws =>
         {
            // The day type is derived from the work-free, additional-work-day and weekend flags.
            var dayTypeModel = DayWorkTypeInfoModel.CreateFromSingleDay(dws.WorkFreeDay, dws.AdditionalWorkDay, dws.IsWeekend);
            return new UntaggedTimeReportDetailsRow(dws.Date, new DayWorkTypeInfoViewModel(dayTypeModel.Type.ToDayWorkTypeModel(), dayTypeModel.Name),
               LeaveTypeWithTranslatedName.Create(dws.LeaveType), dws.ComputerUsageDayDuration.TotalHours, dws.UntaggedTime.TotalHours);
         }))
         .ToArray();

      // For rows with 2.5, 0 and 1.0 untagged hours, the total is 3.5 and the count is 2.
      return new GetUntaggedTimeReportDetailsResponse(result, result.Sum(l => l.UntaggedTime), result.Count(l => l.UntaggedTime > 0));
   }
}

/*
 * Builds the timeline details for one productivity or categories timeline on one day.
 * GetActivitiesAsync parses the timeline key into a metric and group level, turns the date into a
 * one-day window from the configured day start, and reads all matching activities. It maps them
 * into one entry per distinct group plus rows whose shown times are clipped to the window, ordered
 * by StartTime. A day with no activities yields a model with null groups and rows.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Productivity
{
    public class ProductivityAndCategoriesActivityModelReader
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly ProductivityAndCategoriesActivityReader _activityReader;

        public ProductivityAndCategoriesActivityModelReader(GlobalAppSettings appSettings, ProductivityAndCategoriesActivityReader activityReader)
        {
            _appSettings = appSettings;
            _activityReader = activityReader;
        }

        public async Task<TimelineDetailsViewModel> GetActivitiesAsync(string timelineKey, DateOnly date, string cacheId, CancellationToken cancellationToken = default)
        {
            var (metric, groupLevel) = ProductivityAndCategoriesTimelineKeyFormatter.Parse(timelineKey);

            // The window starts at the day start computed from the date and the day-start shift in
            // the current settings snapshot, and toTime is exactly one day later.
            DateTime fromTime = date.RealDayStartTime(_appSettings.GetSnapshot().GetDayStartShift());
            var toTime = fromTime.AddDays(1);

            // The stream is buffered into an array so it can be tested for emptiness and
            // enumerated twice below.
            var activities = (await _activityReader.GetActivitiesAsync(metric, groupLevel, fromTime, toTime, cacheId, cancellationToken).ToArrayAsync(cancellationToken)
                .ConfigureAwait(false));

            if(!activities.Any())
            {
                return new TimelineDetailsViewModel(timelineKey, default, default, false, true, null, null, null);
            }

            var calculatedActivityIdFactory = new CalculatedActivityIdFactory();
            // DistinctBy keeps the first occurrence of each group Id, so its Name and Color win if
            // the same Id appears again with other values.
            var groups = activities.Select(a => a.Group).DistinctBy(g => g.Id).Select(g => new TimelineDetailsGroupViewModel()
            {
                GroupId = g.Id.ToString(),
                DisplayName = g.Name,
                Color = g.Color
            }).ToArray();

            // The inner activity keeps the unclipped times, while the next two arguments clip them
            // to the window; for example, an activity from 23:00 before fromTime to one hour after
            // it gets fromTime as its clipped start.
            var rowActivities = activities.Select(a => new TimelineDetailsActivityViewModel(new ActivityReportActivity()
            {
                GroupId = a.Group.Id,
                Name = a.Group.Name,
                StartTime = (DateTime)a.StartTime,
                EndTime = (DateTime)a.EndTime,
            }, a.StartTime < fromTime ? fromTime : (DateTime)a.StartTime, a.EndTime > toTime ? toTime : (DateTime)a.EndTime, false, null, null, calculatedActivityIdFactory))
                .OrderBy(a => a.StartTime)
                .ToArray();

            return new TimelineDetailsViewModel(timelineKey, default, default, false, true, null, groups, rowActivities);
        }
    }
}

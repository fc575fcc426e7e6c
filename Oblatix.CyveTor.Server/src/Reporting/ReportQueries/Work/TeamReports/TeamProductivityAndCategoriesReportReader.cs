/*
 * Gathers the source data for TeamProductivityAndCategoriesReport. The data end is capped at the
 * current date, the tenant user restriction is applied and a timeline filter is built.
 * Productivity times are then fetched from the previous period's start, so they cover both
 * periods, while category times cover only the current period. Categories from the settings
 * snapshot are sorted by name and given a display order from their times, and the same snapshot is
 * passed on for formatting.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using static Oblatix.CyveTor.Server.Timelines.Filtering.TimelineFilterUiFactory;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
public class TeamProductivityAndCategoriesReportReader(
    ProductivitySourceDataService productivitySourceDataService,
    CategoriesSourceDataService categoriesSourceDataService,
    GlobalAppSettings globalAppSettings,
    TranslationCache translationCache,
    IMultitenancySettings multitenancySettings,
    ITenantAccessor tenantAccessor,
    TimelineFilterFactory timelineFilterFactory)
{
    public async Task<TeamProductivityAndCategoriesReport?> GetTeamReport(DateOnly currentDate,
        Interval<DateOnly> currentPeriod, Interval<DateOnly> previousPeriod, int? teamId, int[] userIds, CancellationToken cancellationToken = default)
    {
        using var p = Profiler.Task("TeamReportReader.GetTeamReport");

        // Activity is never requested past the current date. If the current period ends in the
        // future, the data stops at currentDate; otherwise it stops at the period end.
        var activityDataPeriodTo = currentDate < currentPeriod.End
            ? currentDate
            : currentPeriod.End;

        if (multitenancySettings.Enabled)
        {
            if (!tenantAccessor.Tenant.UserId.HasValue)
            {
                throw new InvalidOperationException("Tenant not set");
            }
            userIds = [tenantAccessor.Tenant.UserId.Value];
        }
        
        var timelineFilter = await timelineFilterFactory.CreateAsync(
            Operation.ViewTimelines,
            CreateTimelineFilters(teamId, userIds),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        
        // If the whole current period lies after the cap, both fetches are skipped, including the
        // previous period's productivity. The report then shows 0 percent for both periods and no
        // top categories.
        var productivitySourceData = currentPeriod.Start > activityDataPeriodTo
            ? null
            : await productivitySourceDataService.GetAsync(previousPeriod.Start, activityDataPeriodTo,
                    timelineFilter: timelineFilter, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        // Category times start at the current period's start, so the top categories describe only
        // the current period.
        var categoriesSourceData = currentPeriod.Start > activityDataPeriodTo
            ? null
            : await categoriesSourceDataService.GetAsync(currentPeriod.Start, activityDataPeriodTo,
                    timelineFilter: timelineFilter, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        var settingsSnapshot = globalAppSettings.GetSnapshot();
        
        // Category names come from the settings resolved with the source data's translation. They
        // are sorted by name before the time-based ordering is applied.
        var categories = categoriesSourceData == null
            ? null
            : settingsSnapshot
                .GetReportCategories(categoriesSourceData.Translation)
                .OrderBy(c => c.Name)
                .Select(CategoryModel.Create)
                .ToArray();
        
        // MustNotBeNull holds here because categories is non-null only when categoriesSourceData
        // is non-null. The category ids are handed to GetOrderByTotalTimeDescending along with the
        // category times.
        var categoryDisplayOrder = categories?
            .Select(c => c.Id)
            .GetOrderByTotalTimeDescending(categoriesSourceData.MustNotBeNull(nameof(categoriesSourceData))
                .Times)
            .ToArray();
        
        var translation = await translationCache.GetTranslationAsync(
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // The single settings snapshot is reused, so the report's separators and time format match
        // the settings the categories were read from.
        return new TeamProductivityAndCategoriesReport(currentPeriod, previousPeriod,
            productivitySourceData?.Times,
            translation,
            categoriesSourceData?.Times,
            categories,
            categoryDisplayOrder,
            settingsSnapshot);
    }    
}

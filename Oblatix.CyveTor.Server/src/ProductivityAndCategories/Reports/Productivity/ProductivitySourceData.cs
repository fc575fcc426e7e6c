/*
 * Gathers what a productivity report needs: hourly user times grouped by productivity type, the
 * current translation, and the timeline filter that selected them. The first GetAsync turns team
 * and user selections into a filter for the ViewTimelines operation and hands it to the second
 * overload. The second overload fetches the translation, builds a query from the date range,
 * filter and optional day and hour strings, and reads all matching times into an array. The filter
 * is returned with the data so later report steps can reuse it.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Timelines;
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

/// <summary>
/// Times is fully materialized, so report handlers can enumerate it more than once without reading
/// again.
/// </summary>
public record ProductivitySourceData(UserHourGroupTime<ProductivityType>[] Times, ITranslation Translation, Func<Timeline, bool> TimelineFilter);

/// <summary>
/// A class to encapsulate everything we need to generate a productivity report,
/// so all the handler methods have a lot less parameters.
/// </summary>
public class ProductivitySourceDataService
{
    readonly TranslationCache _translationCache;
    readonly UserHourGroupTimeReader _userHourGroupTimeReader;

    readonly TimelineFilterFactory _timelineFilterFactory;

    public ProductivitySourceDataService(TranslationCache translationCache, UserHourGroupTimeReader userHourGroupTimeReader, TimelineFilterFactory timelineFilterFactory)
    {
        _translationCache = translationCache;
        _userHourGroupTimeReader = userHourGroupTimeReader;
        _timelineFilterFactory = timelineFilterFactory;
    }

    /// <summary>
    /// Calls the backend to get the list of activities and timelines,
    /// </summary>
    public async Task<ProductivitySourceData> GetAsync(
        DateOnly from, DateOnly to,
        int[] userIds, int? teamId = null, string daysOfWeek = null, string hoursOfDay = null, CancellationToken cancellationToken = default)
    {
        // The profiler scope is disposed when the method ends, so it times the whole call,
        // including the nested overload's own scope.
        using var _ = Profiler.Task("ProductivitySourceDataService.GetAsync");

        // Visibility is resolved for the viewing user under the ViewTimelines operation, a team
        // selection counting only the users whose primary team it is.
        var timelineFilter = await _timelineFilterFactory
        .CreateAsync(
            Operation.ViewTimelines,
            TimelineFilterUiFactory.CreateTimelineFilters(teamId, userIds),
            checkPrimaryTeamOnly: true,
            cancellationToken: cancellationToken)
        .ConfigureAwait(false);

        // Callers that already hold a filter can call the overload below directly and skip
        // building visibility rules.
        return await GetAsync(from, to, timelineFilter, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ProductivitySourceData> GetAsync(
        DateOnly from, DateOnly to, Func<Timeline, bool> timelineFilter, string daysOfWeek = null, string hoursOfDay = null, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("ProductivitySourceDataService.GetAsync(timelineFilter)");

        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

        // A null day string stays null through the ?. chain rather than becoming an empty set, so
        // the query gets no day set at all.
        var query = new UserHourGroupTimeQuery(
            from,
            to,
            timelineFilter,
            AnalyticsService.ParseDaysOfWeek(daysOfWeek)?.ToHashSet(),
            AnalyticsService.ParseHoursOfDays(hoursOfDay));

        // ToArrayAsync drains the async stream before returning, so every row is in memory once
        // this method completes and the reader is no longer in use.
        UserHourGroupTime<ProductivityType>[] times = await _userHourGroupTimeReader.GetProductivityAsync(query, cancellationToken).ToArrayAsync(cancellationToken)
                .ConfigureAwait(false);

        return new ProductivitySourceData(times, translation, timelineFilter);
    }
}

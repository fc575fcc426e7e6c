/*
 * Loads the raw data for category reports over a date range. The first GetAsync turns an optional
 * team id and user ids into a timeline predicate for the ViewTimelines operation, then passes it
 * to the second overload. The second overload fetches the translation and builds a
 * UserHourGroupTimeQuery with optional day-of-week and hour-of-day filters. It then reads the
 * hourly category times for each user. The result bundles those times, the translation and the
 * same predicate. Each overload opens a profiler scope that closes when the method returns.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;

public class CategoriesSourceDataService(
    TranslationCache translationCache,
    UserHourGroupTimeReader userHourGroupTimeReader,
    TimelineFilterFactory timelineFilterFactory)
{
    private readonly TranslationCache _translationCache = translationCache;
    private readonly UserHourGroupTimeReader _userHourGroupTimeReader = userHourGroupTimeReader;
    private readonly TimelineFilterFactory _timelineFilterFactory = timelineFilterFactory;

    public async Task<CategoriesSourceData> GetAsync(DateOnly from, DateOnly to, int[] userIds,
        int? teamId = null,
        string? daysOfWeek = null, string? hoursOfDay = null,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("CategoriesSourceDataService.GetAsync", null);

        // Builds the predicate first so that both overloads read through one shared path.
        var timelineFilter = await _timelineFilterFactory.CreateAsync(Operation.ViewTimelines,
                TimelineFilterUiFactory.CreateTimelineFilters(teamId, userIds), true,
                cancellationToken)
            .ConfigureAwait(false);

        return await GetAsync(from, to, timelineFilter, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CategoriesSourceData> GetAsync(DateOnly from, DateOnly to,
        Func<Shared.Timelines.Timeline, bool> timelineFilter,
        string? daysOfWeek = null, string? hoursOfDay = null,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("CategoriesSourceDataService.GetAsync(timelineFilter)", null);

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        // With the ?. operator a null daysOfWeek stays null; otherwise the parsed days become a
        // set.
        var query = new UserHourGroupTimeQuery(from, to, timelineFilter,
            AnalyticsService.ParseDaysOfWeek(daysOfWeek)?.ToHashSet(),
            AnalyticsService.ParseHoursOfDays(hoursOfDay));

        // The whole async stream is read into an array, so every row is held in memory before the
        // result is built.
        var userHourGroupTimes = await _userHourGroupTimeReader.GetCategoriesAsync(query, cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

        // The predicate goes out with the data unchanged, next to the times and the translation.
        return new CategoriesSourceData(userHourGroupTimes, translation, timelineFilter);
    }
}

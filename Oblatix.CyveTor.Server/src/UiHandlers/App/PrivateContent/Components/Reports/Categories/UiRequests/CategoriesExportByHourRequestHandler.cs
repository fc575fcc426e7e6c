/*
 * Builds an export file that lists category hours for each team or user in each time bucket.
 * Handle parses the requested export type and passes a lazy async sequence of rows to the file
 * export service. That sequence yields a translated header row first. It then loads teams or users
 * and the category time data, groups the data by primary team or by user, and turns each group
 * into dated rows with CategoriesByTimeRowFactory. The local functions share the request, the
 * parsed user ids, the category array and the format settings captured by the enclosing iterator.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.DataExport;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests
{
    using Shared = Oblatix.CyveTor.Shared;
    /// <summary>
    /// Mediator handler that answers a CategoriesExportByHourRequest with a FileStreamResult.
    /// </summary>
    public class CategoriesExportByHourRequestHandler
        : IRequestHandler<CategoriesExportByHourRequest, FileStreamResult>
    {
        private readonly Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings _appSettings;
        private readonly TranslationCache _translationCache;
        private readonly FileDataExportService _fileDataExportService;
        private readonly IUserDatabase _userDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly CategoriesSourceDataService _categoriesSourceDataService;

        public CategoriesExportByHourRequestHandler(
            Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings appSettings,
            TranslationCache translationCache,
            FileDataExportService fileDataExportService,
            IUserDatabase userDatabase,
            TeamDatabase teamDatabase,
            CategoriesSourceDataService categoriesSourceDataService)
        {
            _categoriesSourceDataService = categoriesSourceDataService;
            _appSettings = appSettings;
            _translationCache = translationCache;
            _fileDataExportService = fileDataExportService;
            _userDatabase = userDatabase;
            _teamDatabase = teamDatabase;
        }

        public async Task<FileStreamResult> Handle(CategoriesExportByHourRequest request, CancellationToken cancellationToken)
        {
            // The parse ignores case, and a name that matches no ExportType member throws before
            // any data is read.
            var exportType = Enum.Parse<ExportType>(request.ExportType, true);
            // Calling the iterator does not run its body, so nothing is queried until
            // GetExportFileAsync enumerates the sequence.
            var categoriesAsync = GetCategoriesAsync(request, cancellationToken);

            var result = await _fileDataExportService.GetExportFileAsync(
                categoriesAsync,
                exportType,
                _appSettings.GetSnapshot().GetExportSettings(),
                cancellationToken)
                .ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Yields object arrays: first the header, then one row for each team or user and date
        /// bucket, shaped as name, date, then one hour string per category.
        /// </summary>
        private async IAsyncEnumerable<object[]> GetCategoriesAsync(
            CategoriesExportByHourRequest request,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The profiling scope lasts until the iterator finishes or is disposed, so it times
            // the whole enumeration and not only the first row.
            using var _ = Profiler.Task("CategoriesExportByHourRequestHandler.GetCategoriesAsync");

            // Format and category settings come from this one snapshot for the whole enumeration,
            // while the export settings in Handle come from a separate snapshot.
            var appSettings = _appSettings.GetSnapshot();
            var translation = await _translationCache
                .GetTranslationAsync(false, cancellationToken)
                .ConfigureAwait(false);

            // A missing GroupByTime falls back to daily buckets.
            var groupByTime =
                request.GroupByTime != null
                    ? (GroupByTime)request.GroupByTime
                    : GroupByTime.Day;

            var firstDayOfWeek = appSettings.GetGeneralFirstDayOfWeek();

            // This array is built once and used for both the header columns and every row factory.
            var categories = appSettings
                .GetReportCategories(translation)
                .ToArray();

            var groupBy = (GroupByProductivityCategoriesData)request.GroupBy;
            // A null UserIds becomes an empty array, and each id is parsed as an int, so
            // ["3","17"] becomes [3,17] and a non-numeric id throws FormatException.
            var userIds = (request.UserIds ?? Array.Empty<string>()).Select(int.Parse).ToArray();

            // The header is yielded before any database read, so the file has a header even when
            // no data matches.
            yield return await CreateHeader(translation);

            // Any GroupBy value other than Team produces per-user rows.
            var details = groupBy == GroupByProductivityCategoriesData.Team
                ? GetTeamDetailsRowsAsync()
                : GetUserDetailsRowsAsync();

            // These formats are read once here and captured by CreateRow for every row.
            var exportTimeSpanFormat = appSettings.GetDisplayStatisticsTimeSpanFormat();
            var decimalSeparator = appSettings.GetDisplayDecimalSeparator();
            var exportDateTimeSpanFormat = appSettings.GetExportDateTimeFormat();
            var displayDateFormat = appSettings.GetDisplayDateFormat();

            await foreach (var detailsRow in details.WithCancellation(cancellationToken))
            {
                yield return await CreateRow(detailsRow);
            }

            yield break;

            async IAsyncEnumerable<DetailsRow> GetTeamDetailsRowsAsync()
            {
                using var _ = Profiler.Task("GetTeamDetailsRowsAsync");

                // The teams are keyed by TeamId, and a duplicate id would make ToDictionary throw.
                var teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                    .ToDictionary(t => t.TeamId);

                // A null or empty UserIds loads every user, otherwise only the listed ones.
                var userDbQuery
                    = request.UserIds is { Length: > 0 } ?
                    UserDatabaseQuery.All.WithUserIds(userIds) :
                    UserDatabaseQuery.All;

                var users = (
                    await _userDatabase.GetAsync(userDbQuery, cancellationToken).ConfigureAwait(false))
                    .ToDictionary(x => x.UserId);

                var data = await _categoriesSourceDataService.GetAsync(
                    request.From,
                    request.To,
                    userIds,
                    request.TeamId,
                    request.DaysOfWeek,
                    request.HoursOfDay,
                    cancellationToken).ConfigureAwait(false);

                // The user lookup expects every time entry's UserId to be among the users loaded
                // above, otherwise the indexer throws KeyNotFoundException.
                var dataByTeam = data.Times.GroupByPrimaryTeam(t => users[t.UserId], teams);

                foreach (var team in dataByTeam)
                {
                    // A new factory is created for each group, and the days-of-week filter is
                    // parsed again each time, passing null when ParseDaysOfWeek returns null.
                    var rows = new CategoriesByTimeRowFactory(categories).CreateCategoriesByTimeRows(
                        team,
                        request.From,
                        request.To,
                        groupByTime,
                        firstDayOfWeek,
                        AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek)?.ToHashSet());

                    foreach (var row in rows)
                    {
                        // Each row is labelled with the name of its primary team.
                        yield return new DetailsRow(team.Key.Name, row);
                    }
                }
            }

            async IAsyncEnumerable<DetailsRow> GetUserDetailsRowsAsync()
            {

                using var _ = Profiler.Task("GetUserDetailsRowsAsync");

                // Unlike the team branch, this branch loads all users whatever UserIds holds.
                var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
                    .ToDictionary(x => x.UserId);

                var data = await _categoriesSourceDataService.GetAsync(
                    request.From,
                    request.To,
                    userIds,
                    request.TeamId,
                    request.DaysOfWeek,
                    request.HoursOfDay,
                    cancellationToken).ConfigureAwait(false);

                // The key selector returns the UserId as a nullable int, and the loaded user
                // dictionary is passed in alongside it.
                var dataByUser = data.Times.GroupByUser(t => (int?)t.UserId, users);

                foreach (var user in dataByUser)
                {
                    var rows = new CategoriesByTimeRowFactory(categories).CreateCategoriesByTimeRows(
                        user,
                        request.From,
                        request.To,
                        groupByTime,
                        firstDayOfWeek,
                        AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek)?.ToHashSet());

                    foreach (var row in rows)
                    {
                        // Rows here are labelled with the user's display name.
                        yield return new DetailsRow(user.Key.DisplayName, row);
                    }
                }
            }

            // Contains no await, so it returns an already completed task; the date goes through
            // the export and display formats, and each category's hours become a string with the
            // configured time-span format and decimal separator.
            async Task<object[]> CreateRow(DetailsRow detailsRow)
            {
                return
                [
                    detailsRow.Name,
                    ServerExportHelper.GetDateOnlyString(detailsRow.Row.Date, exportDateTimeSpanFormat, displayDateFormat),
                    ..detailsRow.Row.CategoriesHours
                        .Select(x => ServerExportHelper
                                .GetTimespanFromHoursToString(x, exportTimeSpanFormat, decimalSeparator))
                        .ToArray()
                ];
            }

            // The column order is the translated "name" and "date", followed by the category names
            // in array order.
            async Task<object[]> CreateHeader(ITranslation translation2)
            {
                return
                [
                    translation2.Translate("name"),
                    translation2.Translate("date"),
                    ..categories.Select(c => c.Name)
                ];
            }
        }

        /// <summary>
        /// Pairs the display label of a team or user with one of its time-bucket rows until
        /// CreateRow flattens them.
        /// </summary>
        private record DetailsRow(string Name, CategoriesByTimeRow Row);
    }
}

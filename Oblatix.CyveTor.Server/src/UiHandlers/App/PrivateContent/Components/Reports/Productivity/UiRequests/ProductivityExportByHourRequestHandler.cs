/*
 * Produces a downloadable productivity export with one row per user or per primary team for each
 * time period. The handler parses the requested file format and passes a lazily built row stream
 * to the file export service, which reads rows as it writes the file. The stream first yields a
 * translated header row. It then yields formatted rows built from productivity source data,
 * grouped either by primary team or by user. Date, timespan and decimal formatting come from the
 * settings snapshot taken when the stream starts.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public class ProductivityExportByHourRequestHandler(
  GlobalAppSettings appSettings,
  TranslationCache translationCache, FileDataExportService fileDataExportService,
  IUserDatabase userDatabase, TeamDatabase teamDatabase,
  ProductivitySourceDataService productivitySourceDataService
  )
  : IRequestHandler<ProductivityExportByHourRequest, FileStreamResult>
{
  public async Task<FileStreamResult> Handle(ProductivityExportByHourRequest request, CancellationToken cancellationToken)
  {
    // Case-insensitive parse, so an unknown format name throws here before any data is read.
    var exportType = Enum.Parse<ExportType>(request.ExportType, true);
    // Nothing runs yet: the iterator's translation lookup and database queries execute only when
    // the export service starts enumerating it.
    var data = GetProductivityAsync(request, cancellationToken);

    var result = await fileDataExportService.GetExportFileAsync(data, exportType, appSettings.GetSnapshot().GetExportSettings(), cancellationToken)
      .ConfigureAwait(false);

    return result;
  }


  private async IAsyncEnumerable<object[]?> GetProductivityAsync(ProductivityExportByHourRequest request, [EnumeratorCancellation] CancellationToken cancellationToken)
  {
    var appSettingsSnapshot = appSettings.GetSnapshot();
    var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

    // A missing grouping falls back to Day, so the later unwrap with .Value has a value.
    var groupByTime = (GroupByTime?)(request.GroupByTime ?? (int)GroupByTime.Day);
    var firstDayOfWeek = appSettingsSnapshot.GetGeneralFirstDayOfWeek();

    var groupBy = (GroupByProductivityCategoriesData)request.GroupBy!;
    object?[]? row = new object[]
    {
      translation.Translate("name"), translation.Translate("date"),
      translation.Translate("productivitySection.productive"), translation.Translate("productivitySection.unproductive"),
      translation.Translate("productivitySection.productivityScore")
    };
    // The header row is yielded before any query runs, so every export starts with it even when no
    // data rows follow.
    yield return row;

    // Each id is parsed with int.Parse, so a non-numeric entry throws a FormatException.
    var userIds = request.UserIds.Select(int.Parse).ToArray();

    // Only Team selects team grouping; every other value produces per-user rows.
    var productivityEnumerable =
      (groupBy == GroupByProductivityCategoriesData.Team
        ? GetDurationByTeamAsync()
        : GetDurationByUserAsync()).WithCancellation(cancellationToken);
    var timespanFormat = appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat();
    var decimalSeparator = appSettingsSnapshot.GetDisplayDecimalSeparator();
    var exportDateTimeSpanFormat = appSettingsSnapshot.GetExportDateTimeFormat();
    var displayDateFormat = appSettingsSnapshot.GetDisplayDateFormat();
    await foreach (var detailsRow in productivityEnumerable)
    {
      // The local iterator captures the current detailsRow and is materialised straight away into
      // the row array.
      IEnumerable<object> ToObjectArray()
      {
        yield return detailsRow.Name;

        yield return ServerExportHelper.GetDateOnlyString(detailsRow.Row.Date, exportDateTimeSpanFormat, displayDateFormat);
        yield return ServerExportHelper.GetTimespanFromHoursToString(detailsRow.Row.ProductiveHours, timespanFormat, decimalSeparator);
        yield return ServerExportHelper.GetTimespanFromHoursToString(detailsRow.Row.UnproductiveHours, timespanFormat, decimalSeparator);
        // Formats the score with one decimal using the invariant culture, then swaps in the
        // configured separator: 87.5 with a comma separator becomes "87,5".
        yield return detailsRow.Row.ProductivityScore.ToString("F1", CultureInfo.InvariantCulture).Replace(".", decimalSeparator);
      }

      row = ToObjectArray().ToArray();

      yield return row;
    }

    async IAsyncEnumerable<DetailsRow> GetDurationByTeamAsync()
    {
      // Indexed by TeamId so the primary-team grouping can resolve each team.
      var teamMap = (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(t => t.TeamId);
      // Loads only the requested users when ids are given, otherwise all users; the grouping below
      // indexes this map directly by each time entry's user id.
      var users = (await userDatabase.GetAsync(request.UserIds is { Length: > 0 } ? UserDatabaseQuery.All.WithUserIds(userIds) : UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false)).ToDictionary(x=>x.UserId);
      var sourceData = await productivitySourceDataService.GetAsync(request.From, request.To, userIds, request.TeamId, request.DaysOfWeek, request.HoursOfDay, cancellationToken).ConfigureAwait(false);

      foreach (var by in sourceData!.Times.GroupByPrimaryTeam(_ => users[_.UserId], teamMap))
      {
        // The days-of-week text is parsed into a set, and null is passed on unchanged when parsing
        // gives null.
        foreach (var row in ProductivityByTimeRowFactory.CreateProductivityByTimeRows(by, request.From, request.To, groupByTime!.Value, firstDayOfWeek, AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek)?.ToHashSet()))
        {
          yield return new DetailsRow(by.Key.Name, row);
        }
      }
    }

    async IAsyncEnumerable<DetailsRow> GetDurationByUserAsync()
    {
      // Loads every user without applying the id filter; narrowing to the requested users happens
      // in the source-data query.
      var users = (await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(x => x.UserId);
      var sourceData = await productivitySourceDataService.GetAsync(request.From, request.To, userIds, request.TeamId, request.DaysOfWeek, request.HoursOfDay, cancellationToken).ConfigureAwait(false);

      // Each group is keyed by the user record, and its DisplayName becomes the name column.
      foreach (var by in sourceData!.Times.GroupByUser(t => (int?)t.UserId, users))
      {
        foreach (var row in ProductivityByTimeRowFactory.CreateProductivityByTimeRows(by, request.From, request.To,groupByTime!.Value, firstDayOfWeek, AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek)?.ToHashSet()))
        {
          yield return new DetailsRow(by.Key.DisplayName, row);
        }
      }
    }
  }


  /// <summary>
  /// Pairs the name shown in the first column with the computed period row, so both branches feed
  /// the same formatting loop.
  /// </summary>
  private record DetailsRow(string Name, ProductivityByTimeRow Row);
}

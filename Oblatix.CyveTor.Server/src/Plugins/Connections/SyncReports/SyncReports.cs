/*
 * Immutable records carry sync report data together with the translated labels shown beside it;
 * SyncReportsModel pairs one set of label translations with an array of per-sync report rows.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;

public record SynReportsTranslationsModel(string SyncStartTimeTranslation, string SyncEndTimeTranslation, string SyncDurationInSecondsTranslation, string NoOfTimeEntriesTranslation, string NoOfErrorsTranslations);

public record SyncReportModel(int ReportId, DateTimeSeconds SyncStartUtcTime, DateTimeSeconds SyncEndUtcTime, TimeSpanSeconds DurationInSeconds, int NumberOfItems, int NumberOfErrors);

public record SyncReportsModel(SynReportsTranslationsModel Translations, SyncReportModel[] Reports);

/// <summary>
/// Column headers for per-item report rows, plus the two labels used to show a row's status as ok
/// or error.
/// </summary>
public record SyncReportItemsTranslationsModel(string ConnectionUsernameColumnName, string CyveTorUsernameColumnName, string TimeEntryEntityColumnName, string TimeEntryDateColumnName, string OldDurationColumnName, string NewDurationColumnName, string SyncUtcTimeColumnName, string SyncStatusColumnName, string SyncStatusOk, string SyncStatusError);

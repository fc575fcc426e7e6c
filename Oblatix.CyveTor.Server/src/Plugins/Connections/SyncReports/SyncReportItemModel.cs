/*
 * One sync report row: usernames on both sides, entity name, date, optional old and new durations,
 * optional exception text, and UTC sync time.
 */
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;

public record SyncReportItemModel(
	string ConnectionUsername,
	string CyveTorUsername,
	string TimeEntryEntityName,
	DateOnly Date,
	TimeSpanSeconds? OldDurationInSeconds,
	TimeSpanSeconds? NewDurationInSeconds,
	string? Exception,
	DateTime SyncUtcTime);

/*
 * Defines the records for a Harvest sync report, which pairs Harvest users with CyveTor users per
 * entry. CreateNew builds a report from items and sync times. CreateDto maps it to a database
 * document.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Time;
using System.Collections.Concurrent;

namespace CyveTor.Server.Plugins.Harvest.Reporting;

public record HarvestReportUser(string Email, long UserId);

public record CyveTorUser(int UserId, string Username);


public record HarvestSyncReportItem(
	HarvestReportUser HarvestUser,
	CyveTorUser CyveTorUser,
	string Tag,
	long ProjectId,
	long TaskId,
	DateOnly Date,
	TimeSpanSeconds? OldDuration,
	TimeSpanSeconds? NewDuration,
	string? Exception,
	DateTime SyncUtcTime
);

public record HarvestSyncReport(
	int Id,
	HarvestSyncReportItem[] SyncReportItems,
	DateTime? SentUtcTime,
	DateTime SyncStartUtcTime,
	DateTime SyncEndUtcTime,
	RandomSequence? Timestamp,
	DateTime UpdatedUtcTime
)
{
	/// <summary>
	/// Id is 0, and SentUtcTime and Timestamp are null. UpdatedUtcTime is read from the shared
	/// clock, not taken from the sync times.
	/// </summary>
	public static HarvestSyncReport CreateNew(
		HarvestSyncReportItem[] items,
		DateTime syncStartUtcTime,
		DateTime syncEndUtcTime)
		=> new(0, items, null, syncStartUtcTime, syncEndUtcTime, null, Oblatix.CyveTor.Shared.TimeProviders.Clock.DateTimeUtcNow());

	/// <summary>
	/// Items are converted in their original order. A null Timestamp stays null instead of being
	/// formatted.
	/// </summary>
	public Database.HarvestSyncReportDocument CreateDto(int? ownerId)
		=> new(
			Id,
			ownerId,
			SyncReportItems.Select(Database.HarvestSyncReportItemDocument.ToDocument).ToArray(),
			SentUtcTime,
			SyncStartUtcTime,
			SyncEndUtcTime,
			Timestamp?.Format(),
			UpdatedUtcTime
		);
}

/*
 * Records one synced entry per user, project and date, with durations before and after the sync
 * and any exception text.
 */
using System;
using Oblatix.CyveTor.Shared.Time;

namespace CyveTor.Server.Plugins.FreshBooks.Reporting;

public record FreshBooksSyncReportItem(
    FreshBooksReportUser FreshBooksUser,
    CyveTorUser CyveTorUser,
    string Tag,
    int ProjectId,
    int? ServiceId,
    DateOnly Date,
    TimeSpanSeconds? OldDuration,
    TimeSpanSeconds? NewDuration,
    string Exception,
    DateTime SyncUtcTime
);

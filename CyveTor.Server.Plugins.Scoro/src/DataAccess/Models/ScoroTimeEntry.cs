/*
 * Builds one time-entry record with minute durations from either the API wire shape or a locally
 * recorded entry.
 */
using System;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.Time;
using CyveTor.Server.Plugins.Scoro.Sync.LocalTime;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record ScoroTimeEntry(
    int TimeEntryId,
    string Description,
    string Title,
    int UserId,
    DateTime StartDateTime,
    TimeSpanMinutes Duration,
    TimeSpanMinutes BillableDuration,
    bool IsBillable,
    int EventId,
    DateOnly? CompletedDateTime
)
{
    /// <summary>
    /// The long cast truncates to whole minutes (90.7 becomes 90); only an IsBillable of 1 counts
    /// as billable, and the completion date stays null.
    /// </summary>
    public static ScoroTimeEntry FromDto(ScoroTimeEntryDto dto)
    {
        return new ScoroTimeEntry(
            dto.TimeEntryId,
            dto.Description,
            dto.Title,
            dto.UserId,
            dto.StartDateTime,
            TimeSpanMinutes.FromMinutes((long)dto.Duration.TotalMinutes),
            TimeSpanMinutes.FromMinutes((long)dto.BillableDuration.TotalMinutes),
            dto.IsBillable == 1,
            dto.EventId,
            null
        );
    }

    /// <summary>
    /// Local entries get id 0, no title, the full duration as billable, and their date as both
    /// start and completion.
    /// </summary>
    public static ScoroTimeEntry FromLocal(LocalTimeEntry local)
    {
        return new ScoroTimeEntry(
            0,
            local.Notes,
            null,
            local.ScoroUserId,
            local.Date.ToDateTime(),
            local.Duration,
            local.Duration,
            true,
            local.EventId,
            local.Date
        );
    }
}

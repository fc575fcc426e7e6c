/*
 * Holds one day's tracked time for a Harvest user on a given project and task, and maps it onto
 * the TimeEntry data model. The conversion leaves the entry id and the user, project and task
 * names null.
 */
using CyveTor.Server.Plugins.Harvest.DataAccess.Models;
using Oblatix.CyveTor.Shared.Time;

namespace CyveTor.Server.Plugins.Harvest.Sync.LocalTime;

public record LocalTimeEntry(
    long HarvestUserId,
    DateOnly Date,
    long ProjectId,
    long TaskId,
    string? Notes,
    bool Billable,
    TimeOnly? StartTime,
    TimeOnly? EndTime,
    TimeSpanMinutes Duration)
{
    /// <summary>
    /// Returns null for a null input. Otherwise it copies the fields across one to one, taking
    /// Hours from the duration's TotalHours.
    /// </summary>
    public static TimeEntry? ToTimeEntry(LocalTimeEntry? local)
    {
        return local == null
            ? null
            : new TimeEntry(
                Id: null,
                UserId: local.HarvestUserId,
                Username: null,
                ProjectId: local.ProjectId,
                ProjectName: null,
                TaskId: local.TaskId,
                TaskName: null,
                Hours: local.Duration.TotalHours,
                Notes: local.Notes,
                SpentDate: local.Date,
                StartTime: local.StartTime,
                EndTime: local.EndTime,
                Billable: local.Billable);
    }
}

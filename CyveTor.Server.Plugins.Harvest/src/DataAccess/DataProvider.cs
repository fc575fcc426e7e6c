/*
 * Wraps the Harvest data access API and turns its DTOs into plugin models for users, projects and
 * time entries. Project lists are built by reading user-assignment and task-assignment streams,
 * grouping each by project and joining the two groups on that project. The full project read also
 * reads a second pair of streams whose cutoff comes from the Harvest settings, while the last-hour
 * variant reads one pair with a fixed one-hour cutoff. Time entry calls pass straight through to
 * the API and convert the results.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.AppSettings;
using CyveTor.Server.Plugins.Harvest.DataAccess.Models;
using CyveTor.Server.Plugins.Harvest.Settings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace CyveTor.Server.Plugins.Harvest.DataAccess
{
    /// <summary>
    /// Both dependencies come from the primary constructor; the settings are read again on every
    /// full project read, so changed settings apply without rebuilding this object.
    /// </summary>
    public class DataProvider(DataAccessApi dataAccessApi, GlobalAppSettings appSettings)
    {
        private readonly DataAccessApi _dataAccessApi = dataAccessApi;
        private readonly GlobalAppSettings _appSettings = appSettings;

        public async Task<HarvestUser> GetUserDataAsync(string accessToken, CancellationToken cancellationToken = default)
        {
            return HarvestUser.FromDto(await _dataAccessApi.GetUserDataAsync(accessToken, cancellationToken).ConfigureAwait(false));
        }

        public async Task<Project[]> GetProjectsWithUsersAndTasksAsync(CancellationToken cancellationToken)
        {
            var allAssignmentsWithUsers = new List<UserAssignmentDto>();
            var allAssignmentsWithTasks = new List<TaskAssignmentDto>();

            // DistinctBy drops repeated Ids within this stream only, so an Id returned both here
            // and by the later cutoff-based call is added to the list twice.
            await foreach (var pua in _dataAccessApi.ProjectUserAssignmentsAsync(null, true, cancellationToken).DistinctBy(p => p.Id).ConfigureAwait(false))
            {
                allAssignmentsWithUsers.Add(pua);
            }

            await foreach (var ta in _dataAccessApi.ProjectTaskAssignmentsAsync(null, true, cancellationToken).DistinctBy(ta => ta.Id).ConfigureAwait(false))
            {
                allAssignmentsWithTasks.Add(ta);
            }

            var harvestSettings = _appSettings.GetSnapshot().GetHarvestSettings();
            // When the settings or ResolvedWithinDays are null, the second pair of calls is
            // skipped and only the first two streams are used. With ResolvedWithinDays = 30, both
            // calls below pass a cutoff of the clock's current time minus 30 days, and the second
            // argument is false instead of true.
            if (harvestSettings?.ResolvedWithinDays != null)
            {
                await foreach (var us in _dataAccessApi
                    .ProjectUserAssignmentsAsync(Clock.System.DateTimeNow().AddDays(-harvestSettings.ResolvedWithinDays.Value), false, cancellationToken)
                    .DistinctBy(us => us.Id)
                    .ConfigureAwait(false))
                {
                    allAssignmentsWithUsers.Add(us);
                }

                await foreach (var cta in _dataAccessApi
                    .ProjectTaskAssignmentsAsync(Clock.System.DateTimeNow().AddDays(-harvestSettings.ResolvedWithinDays.Value), false, cancellationToken)
                    .DistinctBy(cta => cta.Id)
                    .ConfigureAwait(false))
                {
                    allAssignmentsWithTasks.Add(cta);
                }
            }

            // Grouping and the join depend on how the Project DTO type compares for equality. The
            // join is inner, so a project that has user assignments but no task assignments, or
            // the reverse, is left out of the result. The project name is passed as both the
            // second and third constructor arguments.
            return allAssignmentsWithUsers.GroupBy(x => x.Project)
                .Join(allAssignmentsWithTasks.GroupBy(p => p.Project), userProject => userProject.Key, projectWithTasks => projectWithTasks.Key,
                (userProject, projectWithTasks) => new Project
                (
                    userProject.Key.Id,
                    userProject.Key.Name,
                    userProject.Key.Name, 
                    userProject.Select(x => User.FromDto(x.User)).ToArray(),
                    projectWithTasks.Select(ProjectTask.FromDto).ToArray()
                )
                )
                .ToArray();
        }

        /// <summary>
        /// The task call computes its own cutoff from DateTime.UtcNow rather than reusing lastHour,
        /// so the two cutoffs can differ by the time the first call takes.
        /// </summary>
        public async Task<Project[]> GetProjectsWithUsersAndTasksForLastHourAsync(CancellationToken cancellationToken)
        {
            var lastHour = DateTime.UtcNow.AddHours(-1);

            var projectsWithUsers = await _dataAccessApi
                .ProjectUserAssignmentsAsync(lastHour, true, cancellationToken)
                .DistinctBy(pua => pua.Id)
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false);

            var projectsWithTasks = await _dataAccessApi
                .ProjectTaskAssignmentsAsync(DateTime.UtcNow.AddHours(-1), true, cancellationToken)
                .DistinctBy(pta => pta.Id)
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false);

            return projectsWithUsers.GroupBy(x => x.Project)
                .Join(projectsWithTasks.GroupBy(p => p.Project), userProject => userProject.Key, projectWithTasks => projectWithTasks.Key,
                (userProject, projectWithTasks) => new Project
                (
                    userProject.Key.Id,
                    userProject.Key.Name,
                    userProject.Key.Name,
                    userProject.Select(x => User.FromDto(x.User)).ToArray(),
                    projectWithTasks.Select(ProjectTask.FromDto).ToArray()
                )
                )
                .ToArray();
        }

        /// <summary>
        /// Entries are converted and yielded one by one as the API streams them;
        /// EnumeratorCancellation lets a token supplied through WithCancellation reach the API
        /// call.
        /// </summary>
        public async IAsyncEnumerable<TimeEntry> GetTimeEntriesAsync(DateOnly from, DateOnly to,
                                                                     [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await foreach (var dtoEntry in _dataAccessApi.GetTimeEntriesAsync(from, to, cancellationToken).ConfigureAwait(false))
            {
                yield return TimeEntry.FromDto(dtoEntry);
            }
        }

        public async Task DeleteTimeEntryAsync(long timeEntryId, CancellationToken cancellationToken)
        {
            await _dataAccessApi.DeleteTimeEntryAsync(timeEntryId, cancellationToken).ConfigureAwait(false);
        }

        public async Task<TimeEntry> CreateTimeEntryAsync(TimeEntry timeEntry, bool useStartEndForTimeEntry, CancellationToken cancellationToken)
        {
            return TimeEntry.FromDto(
                await _dataAccessApi.CreateTimeEntryAsync(timeEntry, useStartEndForTimeEntry, cancellationToken).ConfigureAwait(false));
        }

        public async Task<TimeEntry?> UpdateTimeEntryAsync(TimeEntry timeEntry, bool useStartEndForTimeEntry, CancellationToken cancellationToken)
        {
            return TimeEntry.FromDto(
                await _dataAccessApi.UpdateTimeEntryAsync(timeEntry, useStartEndForTimeEntry, cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// Returns the company's WantsTimestampTimers flag, or false when the API returns no
        /// settings or the flag is null.
        /// </summary>
        public async Task<bool> GetTimeEntryDurationSettings(CancellationToken cancellationToken)
        {
            var data = await _dataAccessApi.GetCompanySettings(cancellationToken).ConfigureAwait(false);
            return data?.WantsTimestampTimers ?? false;
        }
    }
}

/*
 * Harvest plugin options, which the connection provider and the starting tags reader read from
 * settings snapshots.
 */
namespace CyveTor.Server.Plugins.Harvest.Settings;

public record HarvestSettings(string[]? StartingTags, bool ShowCompletedProjects, int? ResolvedWithinDays,
    bool AssignedOnly, bool SyncToHarvest, bool? GroupActivitiesByDay);

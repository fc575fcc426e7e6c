/*
 * Holds the before and after states of one Harvest time entry; sync groups updates by Before's
 * date and user when present.
 */
using CyveTor.Server.Plugins.Harvest.DataAccess.Models;

namespace CyveTor.Server.Plugins.Harvest.Sync.Update;

public record HarvestUpdate(TimeEntry? Before, TimeEntry After);

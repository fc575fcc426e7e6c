/*
 * Adds, removes and reorders the pinned items kept in global app settings, through two authorized
 * POST endpoints under ui-api/calendar. Both methods take an updater from GlobalAppSettings,
 * replace the whole pinned list with SetPinnedItems, and then commit it. The toggle reads the
 * current list from a snapshot before it gets the updater.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar.Models;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar;

[Authorize]
[Route("ui-api/calendar")]
public class CalendarController : Controller
{
    private readonly GlobalAppSettings _globalAppSettings;

    public CalendarController(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    [HttpPost]
    [Route("addOrRemovePinnedItem")]
    public async Task AddOrRemovePinnedItem(int itemId, CancellationToken cancellationToken)
    {
        var pinnedItems = _globalAppSettings.GetSnapshot().GetPinnedItems();

        using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

        if (pinnedItems == null)
        {
            updater.SetPinnedItems([new PinnedItem(itemId)]);
        }
        else
        {
            // An id that is already pinned is removed and any other id is appended, matched on
            // each item's UserId: with pinned [3,5], itemId 5 gives [3] and itemId 7 gives
            // [3,5,7].
            updater.SetPinnedItems(pinnedItems.Select(i => i.UserId).Contains(itemId)
                ? pinnedItems.Where(i => i.UserId != itemId).ToArray()
                : [.. pinnedItems, new PinnedItem(itemId)]);
        }

        await updater.CommitAsync(cancellationToken);
    }

    [HttpPost]
    [Route("reorderPinnedItems")]
    public async Task ReorderPinnedItems(string itemIds, CancellationToken cancellationToken)
    {
        // A body of "4,2,9" gives [4,2,9]. An empty or non-numeric entry makes int.Parse throw, so
        // nothing is saved.
        var newIdOrder = itemIds.Split(",").Select(int.Parse).ToArray();

        using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

        // The stored list becomes exactly these ids in this order, so any id left out of the
        // string is unpinned.
        updater.SetPinnedItems(newIdOrder.Select(id => new PinnedItem(id)).ToArray());

        await updater.CommitAsync(cancellationToken);
    }
}

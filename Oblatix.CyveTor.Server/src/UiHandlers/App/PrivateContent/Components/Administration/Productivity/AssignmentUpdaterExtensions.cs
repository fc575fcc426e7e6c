/*
 * Writes manual productivity changes into an AssignmentUpdater, merging each one with any value
 * already stored under the same key.
 */
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public static class AssignmentUpdaterExtensions
{
    public static void AddOrMergeWithExisting(this AssignmentUpdater assignmentUpdater, IEnumerable<AssignmentUpdate> manualUpdates)
    {
        // Get existing assignments for merging with the updates
        var existingAssignmentByKey = assignmentUpdater.GetAssignments().ToDictionary(a => a.Key);
        foreach (var update in manualUpdates)
        {
            // A stored value for the key is changed through UpdateManual; if there is none,
            // CreateManual builds a new one. The lookup uses a snapshot taken before the loop.
            var newAssignment = existingAssignmentByKey.GetValueOrDefault(update.Key)
                ?.Value.UpdateManual(update.ProductivityType, update.CategoryId)
                ?? AssignmentValue.CreateManual(update.ProductivityType, update.CategoryId);

            assignmentUpdater.Update(update.Key, newAssignment);
        }
    }
}

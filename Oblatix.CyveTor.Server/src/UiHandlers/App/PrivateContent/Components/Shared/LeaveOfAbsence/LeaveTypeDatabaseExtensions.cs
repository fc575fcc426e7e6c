/*
 * Loads all leave types in one call, turns each into a translated display record, and streams them
 * with special types first, then by translated name.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Shared.LeaveOfAbsence;

public static class LeaveTypeDatabaseExtensions
{
    public static async IAsyncEnumerable<LeaveTypeWithTranslation> GetOrderedLeaveTypesAsync(
        this LeaveTypeDatabase leaveTypeDatabase,
        Translation translation,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var allLeaveTypes = await leaveTypeDatabase
            .GetAllAsync(cancellationToken)
            .ConfigureAwait(false);

        // A null special type sorts lowest, so descending order puts plain types last; names
        // compare after translation, so order can differ by language.
        foreach (var leaveType in allLeaveTypes
            .Select(leaveType => LeaveTypeWithTranslation.Create(leaveType, translation))
            .OrderByDescending(x => x.SpecialType)
            .ThenBy(x => x.Name))
        {
            yield return leaveType;
        }
    }
}

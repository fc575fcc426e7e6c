/*
 * Describes one change to a shared report for observers. Only a before value means deleted, only
 * an after value means created, and both mean updated.
 */
namespace Oblatix.CyveTor.Server.SharedReports;

public class SharedReportSaved
{
    /// <summary>
    /// Prefers the before report's Id, so a deletion still yields one.
    /// </summary>
    public int TeamId => SharedReportBeforeSave?.Id ?? SharedReportAfterSave!.Id;
    public SharedReport? SharedReportBeforeSave { get; }
    public SharedReport? SharedReportAfterSave { get; }

    public SharedReportSaved(SharedReport? sharedReportBeforeSave, SharedReport? sharedReportAfterSave)
    {
        if (sharedReportBeforeSave == null && sharedReportAfterSave == null)
            throw new ArgumentNullException(nameof(sharedReportAfterSave));
        
        SharedReportBeforeSave = sharedReportBeforeSave;
        SharedReportAfterSave = sharedReportAfterSave;
    }
}

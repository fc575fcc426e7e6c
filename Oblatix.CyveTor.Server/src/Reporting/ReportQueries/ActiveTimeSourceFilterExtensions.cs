/*
 * Builds a predicate over change-log schema type names that picks computer-usage timelines, tag
 * timelines, or both, depending on the active time source.
 */
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries;

public static class ActiveTimeSourceFilterExtensions
{
    public static Func<string, bool> GetTimelineSchemaFilter(this ActiveTimeSource activeTimeSource, bool forUntaggedTime)
    {
        // Untagged-time queries match both schemas whatever the source. Otherwise Tag matches tags
        // only, and any value other than Both or Tag matches computer usage only.
        return (activeTimeSource, forUntaggedTime) switch
        {
            (ActiveTimeSource.Both, _) or (_, true)=> schema => schema == ChangeLogSchemas.ComputerUsage.Type.Name || schema == ChangeLogSchemas.Tag.Type.Name,
            (ActiveTimeSource.Tag, _) => schema => schema == ChangeLogSchemas.Tag.Type.Name,
            _ => schema => schema == ChangeLogSchemas.ComputerUsage.Type.Name,
        };
    }
}

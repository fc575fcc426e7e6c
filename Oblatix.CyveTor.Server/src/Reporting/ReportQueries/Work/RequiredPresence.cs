/*
 * Holds optional start and end times of required presence and gives each as total seconds, or null
 * when unset.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

public record RequiredPresence(TimeOnlySeconds? From, TimeOnlySeconds? To)
{
    public int? FromTotalSeconds => (int?)(long?)(From?.ToTimeSpanSeconds());
    public int? ToTotalSeconds => (int?)(long?)(To?.ToTimeSpanSeconds());
}

/*
 * Carries a shared report in the shape the document store serializes, with Timestamp held as text.
 * CreateSharedReport turns it back into a SharedReport by parsing that text. CreateFromDto goes
 * the other way by formatting it, so the timestamp round-trips through RandomSequence.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.SharedReports;

public class SharedReportDto
{
    public int Id { get; set; }
    public string? Hash { get; set; }
    public string? OwnerId { get; set; }
    public string? Name { get; set; }
    public string?[]? TagCombinations { get; set; }
    public int BillableFilterType { get; set; }

    public string? Timestamp { get; set; }
    public DateTime UpdatedUtcTime { get; set; }

    public SharedReport CreateSharedReport()
    {
        return SharedReport.CreateFromValues(Id, Hash!, OwnerId!, Name!,
            TagCombinations!, BillableFilterType, RandomSequence.Parse(Timestamp!), UpdatedUtcTime);
    }

    /// <summary>
    /// Returns null for a null report. A never-saved report has no timestamp and maps to a null
    /// Timestamp string.
    /// </summary>
    public static SharedReportDto? CreateFromDto(SharedReport report)
    {
        if (report == null)
            return null;

        return new()
        {
            Id = report.Id,
            Hash = report.Hash,
            OwnerId = report.OwnerId,
            Name = report.Name,
            TagCombinations = report.TagCombinations,
            BillableFilterType = report.BillableFilterType,
            Timestamp = report.Timestamp?.Format(),
            UpdatedUtcTime = report.UpdatedUtcTime
        };
    }
}

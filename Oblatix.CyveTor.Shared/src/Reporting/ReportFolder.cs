namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// A folder of a timeline's report (row of the Folder table). SourceId is the id the client knows
/// it by, when it has one.
/// </summary>
public class ReportFolder
{
    public int FolderId { get; set; }
    public string? Key { get; set; }
    public string? Name { get; set; }
    public string? Color { get; set; }
    public string? SourceId { get; set; }
    public long? CurrentChangeSequence { get; set; }
    public int? CurrentChangeRandomValue { get; set; }
    public Dictionary<string, object?>? Other { get; set; }
}

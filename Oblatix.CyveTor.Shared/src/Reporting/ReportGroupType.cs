namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// The kind of group (or group list) a report row belongs to. Stored as a byte in the report
/// tables (column ReportGroupType) and sent to the web app as a number.
/// </summary>
public enum ReportGroupType : byte
{
    Application = 1,
    Document = 2,
    Web = 3,
    File = 4,
    Tag = 5,
    Tags = 6,
    TagCombination = 7,
    Project = 8,
    TimeCategory = 9,
    Category = 10,
    ComputerUsage = 11,
    ActiveComputerUsage = 12,
    User = 13,
    Team = 14,
    Application0000Shift = 15,
    Document0000Shift = 16,

    /// <summary>The productivity area's name for application groups.</summary>
    activity = Application,

    /// <summary>The productivity area's name for web site groups.</summary>
    browserApp = Web,
}

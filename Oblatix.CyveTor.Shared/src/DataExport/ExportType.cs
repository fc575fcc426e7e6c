namespace Oblatix.CyveTor.Shared.DataExport;

/// <summary>
/// File format of an export; parsed by name, ignoring case.
/// </summary>
public enum ExportType
{
    Csv,
    Excel,
}

/*
 * Export section holding only the optional date and time format for exported data.
 */
using Oblatix.CyveTor.Shared.DataExport;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public class ClientSettingsExportDto
{
    public ExportDateTimeFormat? DateTimeFormat { get; set; }
}

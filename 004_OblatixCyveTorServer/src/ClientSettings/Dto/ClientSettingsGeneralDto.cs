/*
 * General client behaviour flags plus the first day of week, all nullable. FromXmlDeploymentFile
 * fills only AllowEditSettings and AllowExit, from legacy user settings.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public class ClientSettingsGeneralDto
{
    public bool? AllowEditSettings { get; set; }

    public bool? AllowExit { get; set; }

    public bool? KeepUiRunningWhenClosed { get; set; }

    public bool? AlwaysRunMinimized { get; set; }

    public bool? StartWhenWindowsStarts { get; set; }

    public bool? ProcessMonitorEnabled { get; set; }

    public DayOfWeek? FirstDayOfWeek { get; set; }
}

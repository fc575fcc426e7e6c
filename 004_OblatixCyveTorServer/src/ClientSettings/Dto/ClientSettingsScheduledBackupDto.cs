/*
 * Scheduled-backup settings: weekday, time of day, file name, folder, features and how many
 * backups to keep, all optional.
 */
using System;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto
{
    public class ClientSettingsScheduledBackupDto
    {
        public bool? Enabled { get; set; }
        public int? DayOfWeek { get; set; }
        public TimeSpan? TimeOfDay { get; set; }
        public string FileName { get; set; }
        public string Folder { get; set; }
        public string[] Features { get; set; }
        public int? KeepCount { get; set; }
    }
}

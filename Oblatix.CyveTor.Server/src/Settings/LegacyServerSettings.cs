/*
 * Holds the server-wide configuration model and its nested groups for mailing, active-time
 * tracking, screenshots and per-owner work-time overrides, each filled with defaults by its
 * parameterless constructor. ServerSettings builds one of each nested group, so a fresh instance
 * is complete without further setup. The copy constructors copy member by member, so arrays and
 * records are shared with the source rather than duplicated. The computed properties on
 * ServerSettings derive integer values from the stored presence window and expected hours on every
 * read.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Settings
{
    public class ServerActiveTimeSettings
    {
        public ActiveTimeSource Source { get; set; }

        public ActiveTagsType Type { get; set; }

        public string[] Tags { get; set; }

        public ServerActiveTimeSettings()
        {
            Source = ActiveTimeSource.ComputerUsage;
            Type = ActiveTagsType.All;
            Tags = Array.Empty<string>();
        }

        public ServerActiveTimeSettings(ServerActiveTimeSettings original)
        {
            Source = original.Source;
            Type = original.Type;
            // Only the array reference is copied: replacing Tags on one instance leaves the other
            // alone, but changing an element shows in both.
            Tags = original.Tags;
        }
    }

    public class ServerMailingSettings
    {
        public bool MailingEnabled { get; set; }

        public string ServerUrl { get; set; }

        public string FromMail { get; set; }

        public string FromMailAddress { get; set; }

        public int PredefinedSmtpProviderId { get; set; }

        public int? Port { get; set; }

        public string HostName { get; set; }

        public bool SslEnabled { get; set; }

        public bool AuthEnabled { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public TimeSpan StartTime { get; set; }

        public List<LegacyEmailReportWithStateDocument> MailReports { get; set; }

        /// <summary>
        /// Text fields start as empty strings rather than null, Port stays null, and
        /// MailingEnabled, SslEnabled and AuthEnabled stay false until set.
        /// </summary>
        public ServerMailingSettings()
        {
            FromMail = "";
            FromMailAddress = "";
            HostName = "";
            Username = "";
            Password = "";
            PredefinedSmtpProviderId = PredefinedSmtpProviderDic.Custom;

            // Thirty minutes, that is 00:30:00.
            StartTime = new TimeSpan(0, 30, 0);

            MailReports = new List<LegacyEmailReportWithStateDocument>();
        }
    }

    public class ServerScreenshotsSettings
    {
        public bool Enabled { get; set; }

        public string? Dir { get; set; }

        public int? KeepDays { get; set; }

        public bool Blur { get; set; }

        /// <summary>
        /// Dir is left null; screenshots start enabled, unblurred and kept for 3 days.
        /// </summary>
        public ServerScreenshotsSettings()
        {
            Enabled = true;
            KeepDays = 3;
            Blur = false;
        }

        public ServerScreenshotsSettings(ServerScreenshotsSettings original)
        {
            Enabled = original.Enabled;
            Dir = original.Dir;
            KeepDays = original.KeepDays;
            Blur = original.Blur;
        }
    }

    public class CustomWorkTimeSettings
    {
        public int OwnerId { get; set; }

        public NullableRequiredPresenceSettings? RequiredPresence { get; set; }
        
        public NullableExpectedWorkHoursSettings? ExpectedWorkHours { get; set; }

        public CustomWorkTimeSettings()
        {
            // Both start null; the nullable types let an entry carry one override, both or
            // neither.
            RequiredPresence = null;
            ExpectedWorkHours = null;
        }

        public CustomWorkTimeSettings(CustomWorkTimeSettings orig)
        {
            OwnerId = orig.OwnerId;
            // Both are copied by reference; RequiredPresence is a positional record with init-only
            // properties, so neither copy can alter the shared value through them.
            RequiredPresence = orig.RequiredPresence;
            ExpectedWorkHours = orig.ExpectedWorkHours;
        }
    }

    /// <summary>
    /// For API/UI only (Add/Edit/Get) - CustomWorkTimeSettings with Owner type + expanded some nullable values.
    /// </summary>
    public class CustomWorkTimeSettingsDto
    {
        public int OwnerId { get; set; }

        public CustomWorkTimeSettingsOwnerType OwnerType { get; set; }

        //ExpectedWorkHours
        public CustomWorkTimeSetingsType ExpectedUserWorkHoursType { get; set; }
        
        public double? ExpectedUserWorkHours { get; set; }
        
        //RequiredPresence
        public CustomWorkTimeSetingsType RequiredPresenceType { get; set; }

        public TimeSpan? RequiredPresenceFrom { get; set; }

        public TimeSpan? RequiredPresenceTo { get; set; }
    }

    public class ServerSettings
    {
        public DateTime? MigratedUtcDate { get; set; }

        public string ServerUrl { get; set; }

        public bool SendErrorReports { get; set; }

        public DayStartShift ShiftDayStart { get; set; }

        public DayOfWeek FirstDayOfWeek { get; set; }

        public bool HourFormat24 { get; set; }

        public string DecimalSeparator { get; set; }

        public string DateFormat { get; set; }

        public bool UseDecimalHourFormat { get; set; }
        
        public bool ExpectedUserWorkHoursEnabled { get; set; }
        
        public double ExpectedUserWorkHours { get; set; }

        public bool RequiredPresenceEnabled { get; set; }

        public TimeOnlySeconds RequiredPresenceFrom { get; set; }

        public TimeOnlySeconds RequiredPresenceTo { get; set; }

        public TimeSpan MinRepublishTime { get; set; }

        public int DefaultRoleId { get; set; }

        public ServerMailingSettings MailingSettings { get; set; }

        public ServerActiveTimeSettings ActiveTimeSettings { get; set; }

        public List<CustomWorkTimeSettings> CustomWorkTimeSettings { get; set; }

        /// <summary>
        /// Recomputed on each read from RequiredPresenceFrom and ShiftDayStart, using the
        /// start-time conversion where the To property uses the end-time one; the result is
        /// narrowed through long to int.
        /// </summary>
        public int RequiredPresenceFromInSeconds => (int)(long)RequiredPresenceFrom.StartTimeToElapsedSinceDayStart(ShiftDayStart);

        public int RequiredPresenceToInSeconds => (int)(long)RequiredPresenceTo.EndTimeToElapsedSinceDayStart(ShiftDayStart);
        
        /// <summary>
        /// The default 8.0 hours gives 28800 and 7.5 gives 27000; Convert.ToInt32 rounds any
        /// fraction to the nearest integer, halves going to the even value.
        /// </summary>
        public int ExpectedUserWorkHoursInSeconds => Convert.ToInt32(TimeSpan.FromHours(ExpectedUserWorkHours).TotalSeconds);

        public string? Setup { get; set; }

        public int MinPasswordLength { get; set; }
        
        public int MinPasswordCharacterGroups { get; set; }
        
        public ServerScreenshotsSettings Screenshots { get; set; }

        public ServerSettings()
        {
            SendErrorReports = true;

            ShiftDayStart = DayStartShift.Zero;

            FirstDayOfWeek = DayOfWeek.Monday;

            // Read from the culture of the thread constructing the object: a pattern such as HH:mm
            // contains H and gives true, while h:mm tt gives false.
            HourFormat24 = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("H");

            // Also culture-dependent, so the default can be a comma on one machine and a period on
            // another.
            DecimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            UseDecimalHourFormat = true;

            ExpectedUserWorkHoursEnabled = true;
            ExpectedUserWorkHours = 8.0;
            
            RequiredPresenceEnabled = true;
            // The default window runs from 09:30:00 to 15:30:00.
            RequiredPresenceFrom = new TimeOnlySeconds(9, 30, 0);
            RequiredPresenceTo = new TimeOnlySeconds(15, 30, 0);

            MinRepublishTime = TimeSpan.FromHours(12);

            DefaultRoleId = ServerRole.RegularUser.ServerRoleId;

            MailingSettings = new ServerMailingSettings();

            ActiveTimeSettings = new ServerActiveTimeSettings();

            CustomWorkTimeSettings = new List<CustomWorkTimeSettings>();

            Setup = null;

            // Defaults are a length of 8 and 2 character groups.
            MinPasswordLength = 8;

            MinPasswordCharacterGroups = 2;

            Screenshots = new ServerScreenshotsSettings();
        }
    }
}

/*
 * Gathers the view data for the admin work time settings page: users, general settings, active
 * time settings and per-owner custom work time overrides. Each nested class copies the fields it
 * needs from a server-side object in its constructor and exposes them read-only.
 * WorkTimeCustomWorkTimeSettings turns optional overrides into an Inherit, Custom or Ignore type.
 * It also works out second counts for the presence times and the expected hours, so the view gets
 * both forms.
 */
using System;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Settings.General;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models
{
    /// <summary>
    /// The caller fills these settable properties; nothing sets defaults, so any property left
    /// unset stays null.
    /// </summary>
    public class WorkTimeSettingsViewModel
    {
        public WorkTimeUser[] Users { get; set; }     
        public GeneralSettings Settings { get; set; }        
        public WortTimeActiveTimeSettings ActiveTimeSettings { get; set; }
        public WorkTimeCustomWorkTimeSettings[] CustomWorkTimeSettings { get; set; }
    }

    public class WorkTimeUser
    {
        public string UserId { get; }
        public string DisplayName { get; }

        /// <summary>
        /// The user id is kept as a string, produced by calling ToString on the server user's id.
        /// </summary>
        public WorkTimeUser(ServerUser user)
        {
            UserId = user.UserId.ToString();
            DisplayName = user.DisplayName;
        }
    }

    public class WortTimeActiveTimeSettings
    {
        public ActiveTimeSource ActiveTimeSource { get; }
        public ActiveTagsType ActiveTagsType { get; }
        public string[] ActiveTagsList { get; }

        public WortTimeActiveTimeSettings(ServerActiveTimeSettings settings)
        {
            ActiveTimeSource = settings.Source;
            ActiveTagsType = settings.Type;
            // The tags array is assigned by reference, so this object and the settings object
            // share one array.
            ActiveTagsList = settings.Tags;
        }
    }
    
    public class WorkTimeCustomWorkTimeSettings
    {
        public int OwnerId { get; }
        public CustomWorkTimeSetingsType ExpectedUserWorkHoursType { get; }
        public double? ExpectedUserWorkHours { get; }
        public CustomWorkTimeSetingsType RequiredPresenceType { get; }
        public TimeOnlySeconds? RequiredPresenceFrom { get; }
        public TimeOnlySeconds? RequiredPresenceTo { get; }
        public int? RequiredPresenceFromInSeconds { get; }
        public int? RequiredPresenceToInSeconds { get; }
        public int? ExpectedUserWorkHoursInSeconds { get; }
        /// <summary>
        /// The settings argument must not be null because OwnerId is read from it first. Its
        /// ExpectedWorkHours and RequiredPresence may each be null.
        /// </summary>
        public WorkTimeCustomWorkTimeSettings(CustomWorkTimeSettings settings)
        {
            OwnerId = settings.OwnerId;
            // A null setting means Inherit; otherwise Enabled picks Custom or Ignore. Required presence
            // uses the same mapping.
            ExpectedUserWorkHoursType = settings.ExpectedWorkHours is null
                ? CustomWorkTimeSetingsType.Inherit
                : settings.ExpectedWorkHours.Enabled
                    ? CustomWorkTimeSetingsType.Custom
                    : CustomWorkTimeSetingsType.Ignore;
            // Copied for both Custom and Ignore; Inherit leaves it null.
            ExpectedUserWorkHours = settings.ExpectedWorkHours?.Hours;
            RequiredPresenceType = settings.RequiredPresence is null
                ? CustomWorkTimeSetingsType.Inherit
                : settings.RequiredPresence.Enabled ? CustomWorkTimeSetingsType.Custom : CustomWorkTimeSetingsType.Ignore;
            // Times are copied even when presence is Ignore.
            RequiredPresenceFrom = settings.RequiredPresence?.StartTimeOfDay;
            RequiredPresenceTo = settings.RequiredPresence?.EndTimeOfDay;
            // The presence times are cast to int seconds for the view. When presence is inherited,
            // the times are null, so the counts stay null.
            RequiredPresenceFromInSeconds = RequiredPresenceFrom is null ? null : (int)RequiredPresenceFrom.Value.ToTimeSpanSeconds();
            RequiredPresenceToInSeconds = RequiredPresenceTo is null ? null : (int)RequiredPresenceTo.Value.ToTimeSpanSeconds();
            // For example, 7.5 hours gives a TimeSpan of 7:30, which is 27000 seconds.
            // Convert.ToInt32 rounds any fractional second to the nearest integer, and ties go to
            // even.
            ExpectedUserWorkHoursInSeconds = ExpectedUserWorkHours is null ? null : Convert.ToInt32(TimeSpan.FromHours(ExpectedUserWorkHours.Value).TotalSeconds); //int overflow
        }
    }
}

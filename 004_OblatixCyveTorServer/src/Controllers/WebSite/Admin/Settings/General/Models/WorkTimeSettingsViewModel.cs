/*
 * Builds the data for a work time settings page: users, general settings, active time settings and
 * per-owner custom work time settings. Each part copies fields out of a server object in its
 * constructor.
 */
using Oblatix.CyveTor.Shared.Users;
using GeneralSettings = Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Settings.General.GeneralSettings;
using ServerSettings = Oblatix.CyveTor.Server.Settings;
using SharedTime = Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public class WorkTimeSettingsViewModel
{
    public WorkTimeUser[]? Users { get; set; }

    public GeneralSettings? Settings { get; set; }
    
    public WortTimeActiveTimeSettings? ActiveTimeSettings { get; set; }

    public WorkTimeCustomWorkTimeSettings[]? CustomWorkTimeSettings { get; set; }
}

/// <summary>
/// Reduces a server user to its id, as text, and the display name the page shows.
/// </summary>
public class WorkTimeUser
{
    public string UserId { get; }
    
    public string DisplayName { get; }

    public WorkTimeUser(ServerUser user)
    {
        UserId = user.UserId.ToString();
        DisplayName = user.DisplayName;
    }
}

public class WortTimeActiveTimeSettings
{
    public ServerSettings.ActiveTimeSource ActiveTimeSource { get; }
    
    public ServerSettings.ActiveTagsType ActiveTagsType { get; }
    
    public string[] ActiveTagsList { get; }

    /// <summary>
    /// Copies the source, tag filter type and tag list; the tag array is assigned by reference.
    /// </summary>
    public WortTimeActiveTimeSettings(ServerSettings.ServerActiveTimeSettings settings)
    {
        ActiveTimeSource = settings.Source;
        ActiveTagsType = settings.Type;
        ActiveTagsList = settings.Tags;
    }
}


public class WorkTimeCustomWorkTimeSettings
{
    public int OwnerId { get; }

    public ServerSettings.CustomWorkTimeSetingsType ExpectedUserWorkHoursType { get; }

    public double? ExpectedUserWorkHours { get; }

    public ServerSettings.CustomWorkTimeSetingsType RequiredPresenceType { get; }

    public SharedTime.TimeOnlySeconds? RequiredPresenceFrom { get; }
    
    public SharedTime.TimeOnlySeconds? RequiredPresenceTo { get; }
    
    public int? RequiredPresenceFromInSeconds { get; }
    
    public int? RequiredPresenceToInSeconds { get; }

    public int? ExpectedUserWorkHoursInSeconds { get; }

    public WorkTimeCustomWorkTimeSettings(ServerSettings.CustomWorkTimeSettings settings)
    {
        OwnerId = settings.OwnerId;
        // A missing ExpectedWorkHours block maps to Inherited; otherwise its Enabled flag picks
        // Enabled or Disabled, giving the page three states.
        ExpectedUserWorkHoursType = settings.ExpectedWorkHours is null
            ? ServerSettings.CustomWorkTimeSetingsType.Inherited
            : settings.ExpectedWorkHours.Enabled
                ? ServerSettings.CustomWorkTimeSetingsType.Enabled
                : ServerSettings.CustomWorkTimeSetingsType.Disabled;
        // Hours are kept even when the block is disabled, and are null when the block is missing.
        ExpectedUserWorkHours = settings.ExpectedWorkHours?.Hours;
        // Same three-state mapping, applied to the required presence block.
        RequiredPresenceType = settings.RequiredPresence is null
            ? ServerSettings.CustomWorkTimeSetingsType.Inherited
            : settings.RequiredPresence.Enabled
                ? ServerSettings.CustomWorkTimeSetingsType.Enabled
                : ServerSettings.CustomWorkTimeSetingsType.Disabled;
        RequiredPresenceFrom = settings.RequiredPresence?.StartTimeOfDay;
        RequiredPresenceTo = settings.RequiredPresence?.EndTimeOfDay;
        // The seconds forms stay null when the presence block or its time is missing.
        RequiredPresenceFromInSeconds = (int?)RequiredPresenceFrom?.ToTimeSpanSeconds();
        RequiredPresenceToInSeconds = (int?)RequiredPresenceTo?.ToTimeSpanSeconds();
        // Hours become whole seconds, rounded by Convert.ToInt32: 7.5 hours gives 27000 seconds,
        // and null stays null.
        ExpectedUserWorkHoursInSeconds = ExpectedUserWorkHours is null ? null : Convert.ToInt32(TimeSpan.FromHours(ExpectedUserWorkHours.Value).TotalSeconds);
    }
}

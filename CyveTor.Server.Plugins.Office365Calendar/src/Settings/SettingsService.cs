/*
 * Manages the Office 365 calendar plugin's admin configuration and per-user settings by building
 * connection forms and returning ConnectionAction results that tell the caller where to go next.
 * The client ID and secret are read from the snapshot and written through the global-scope
 * updater. Selected calendars, the refresh token and the timeline key go through the unscoped
 * snapshot and updater. Each write opens an updater, commits it and disposes it in a finally
 * block. Changing credentials takes two calls: SaveConfigurationFormAsync returns a confirmation
 * action, and EditConfigurationFormAsync then clears every user's timeline and calendar settings
 * before saving. The first successful settings save creates the user's timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Office365Calendar.Authentication;
using CyveTor.Server.Plugins.Office365Calendar.DataAccess;
using System.Web;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Http;

namespace CyveTor.Server.Plugins.Office365Calendar.Settings;

public class SettingsService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;
    private readonly TranslationCache _translationCache;
    private readonly ConnectionUrls _connectionUrls;
    private readonly IE _ie;
    private readonly WebHostConfiguration _configuration;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly DataProvider _dataProvider;
    private readonly ITenantAccessor _tenantAccessor;
    private readonly IUserAccessor _userAccessor;
    
    /// <summary>
    /// Combined with the tenant's user id in CreateTimelineAsync to build the timeline's
    /// environment id.
    /// </summary>
    public static readonly string DeviceId = "228b6a31-997a-4f10-aeeb-733ad354be8b";
    /// <summary>
    /// Serves three roles: a translation key for form titles, the timeline source name, and the
    /// change-log schema group name.
    /// </summary>
    public static readonly string TimelineSourceName = "CyveTor/Office365Calendar";
    public static readonly string TimelineDeviceName = "Office 365 Calendar";
    public static readonly string Scopes = "https://graph.microsoft.com/Calendars.Read offline_access openid MailboxSettings.Read";
	public static readonly string ConfigurationHelpLink = "https://docs.product.example/docs/server/administration/configuration/office-365-calendar";
    /// <summary>
    /// Used both as the multi-select field id and as the form-error key, so a validation error
    /// attaches to that field in the settings form.
    /// </summary>
    public static readonly string CalendarListSettingId = "CalendarList";
	
    /// <summary>
    /// Read from the accessor on each use, so it reflects the tenant of the current call.
    /// </summary>
    private Tenant Tenant => _tenantAccessor.Tenant;
	
    public SettingsService(GlobalAppSettings globalAppSettings, ITimelineService timelineService,
        IUserDatabase userDatabase, TranslationCache translationCache, ConnectionUrls connectionUrls, IE ie, WebHostConfiguration configuration, AuthenticationSessionService authenticationSessionService, IHttpContextAccessor httpContextAccessor, DataProvider dataProvider, ITenantAccessor tenantAccessor, IUserAccessor userAccessor)
    {
        _globalAppSettings = globalAppSettings;
        _timelineService = timelineService;
        _userDatabase = userDatabase;
        _translationCache = translationCache;
        _connectionUrls = connectionUrls;
        _configuration = configuration;
        _ie = ie;
        _authenticationSessionService = authenticationSessionService;
        _httpContextAccessor = httpContextAccessor;
        _dataProvider = dataProvider;
        _tenantAccessor = tenantAccessor;
        _userAccessor = userAccessor;
    }
    
    /// <summary>
    /// Needs a current HttpContext because the redirect URL labels are computed from the incoming
    /// request. When no configuration is stored, the null-conditional reads leave the client ID and
    /// secret inputs empty.
    /// </summary>
    public async Task<ConnectionForm> GetConfigurationFormAsync()
    {
	    if (_httpContextAccessor.HttpContext == null)
	    {
		    throw new InvalidOperationException("HttpContext not set");
	    }
	    
	    var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
        var configuration = _globalAppSettings.GetSnapshot().GetOffice365CalendarConfiguration(_ie);
        
    	return new ConnectionForm(
    		$"{translation.Mapper.GetValueOrDefault(TimelineSourceName)} - {translation.Mapper.GetValueOrDefault("configuration")}",
            ConfigurationHelpLink,
    		[
                new ConnectionInputField("clientId", ConnectionInputField.TypeString, translation.Mapper["office365Calendar.clientId"], value: configuration?.ClientId),
                new ConnectionInputField("clientSecret", ConnectionInputField.TypeString, translation.Mapper["office365Calendar.clientSecret"], value: configuration?.ClientSecret),
                new ConnectionLabelsField("redirectUris", translation.Mapper["office365Calendar.redirectUris"], labels: _httpContextAccessor.HttpContext.Request.GetPossibleUrls(_configuration, _connectionUrls.RedirectUriEndpoint()), helpText: translation.Mapper["office365Calendar.redirectUrisHelp"]), 
    		],
    		actions:
    		[
                new ConnectionAction(translation.Mapper["office365Calendar.testConfiguration"], _connectionUrls.ApiAction("testconnection"), ConnectionActionType.Submit),
                new ConnectionAction(translation.Mapper["save"], _connectionUrls.ApiAction("configure"), ConnectionActionType.Submit),
                new ConnectionAction(translation.Mapper["cancel"], ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.Call),
    		],
    		"office-365-calendar.svg");
    }
    
    /// <summary>
    /// When a configuration is already stored and the submitted client ID or secret differs,
    /// nothing is saved and a Submit action to the edit endpoint carrying a warning is returned.
    /// For example, stored ID A and submitted ID B give the warning action, and
    /// EditConfigurationFormAsync then does the actual save. If nothing is stored or both values
    /// match, the configuration is saved at once.
    /// </summary>
    public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration)
    {
	    
	    var currentConfiguration = _globalAppSettings.GetSnapshot().GetOffice365CalendarConfiguration(_ie);
	    if (currentConfiguration != null)
	    {
		    if (!currentConfiguration.ClientSecret.Equals(configuration.ClientSecret) ||
		        !currentConfiguration.ClientId.Equals(configuration.ClientId))
		    {
			    var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
			    // Falls back to the English warning text when the translation has no entry for the
			    // key.
			    var message = translation.Mapper.GetValueOrDefault("office365Calendar.saveConfigurationWarning") ??
			                  "Client ID and/or Client secret changed. All user data will be deleted. Are you sure?";
			    
			    return new ConnectionAction("from save to edit", _connectionUrls.EditConfiguration(),
				    ConnectionActionType.Submit, message);
		    }
	    }
	    
	    await SaveConfiguration(configuration).ConfigureAwait(false);
	    return new ConnectionAction("from save", ConnectionUrls.ConnectionsConfiguration);
    }
    
    /// <summary>
    /// Target of the confirmed credential change. User data is removed first, so an exception
    /// during removal leaves the old configuration in place.
    /// </summary>
    public async Task<ConnectionAction> EditConfigurationFormAsync(Configuration configuration, CancellationToken cancellationToken)
	{
		await RemovePluginUsersData(cancellationToken).ConfigureAwait(false);
		await SaveConfiguration(configuration).ConfigureAwait(false);
		return new ConnectionAction("edit config", ConnectionUrls.ConnectionsConfiguration);
	}
    
    /// <summary>
    /// Clears every user's data before deleting the global configuration, then returns a Disconnect
    /// action.
    /// </summary>
    public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
    {
	    await RemovePluginUsersData(cancellationToken).ConfigureAwait(false);
	    await RemoveConfiguration().ConfigureAwait(false);
	    
	    return new ConnectionAction("remove all",type: ConnectionActionType.Disconnect);
    }

	/// <summary>
	/// Returns either a ConnectionForm or, when loading the calendars throws, a ConnectionAction
	/// that redirects to a message page. The translation is loaded outside the try block so the
	/// catch can use it, which means a failure while loading it propagates to the caller.
	/// </summary>
	public async Task<object> GetSettingsFormAsync()
    {
        var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
    	try
        {
	        var calendars = await GetOffice365CalendarSettings().ConfigureAwait(false);
	        
	        // Each calendar becomes an option labelled by its Summary, with its Id as the value.
	        // The preselected values are the ids of the checked calendars, boxed to object.
	        var options = calendars.Select(setting => new ConnectionOption(setting.Summary, setting.Id)).ToArray();
	        var selected = calendars.Where(x => x.IsChecked).Select(x => (object)x.Id).ToArray();
	        
	        var form = new ConnectionForm($"{translation.Mapper.GetValueOrDefault(TimelineSourceName)} - {translation.Mapper.GetValueOrDefault("settings")}", null, fields:
	        [
		       new ConnectionMultiSelect(CalendarListSettingId, translation.Mapper["googleCalendar.availableCalendars"], options: options, value: selected, emptyPlaceholder: translation.Mapper["googleCalendar.selectOneCalendar"])
	        ],
	        [
		        new ConnectionAction(translation.Mapper["save"], _connectionUrls.ApiAction("settings"), ConnectionActionType.Submit),
		        new ConnectionAction(translation.Mapper["cancel"], ConnectionUrls.MyConnections, ConnectionActionType.Call)
	        ],
	        "office-365-calendar.svg");
	        
	        return form;
        }
        catch (Exception ex)
        {
	        // The full exception text, including its stack trace, is appended to the translated
	        // prefix.
	        var message = CreateErrorMessage(translation, ex.ToString());
			return new ConnectionAction("settings error", _connectionUrls.Message(message, returnUrl: ConnectionUrls.MyConnections), ConnectionActionType.Call);
        }
    }
    
    /// <summary>
    /// A null or empty calendar list is rejected with a field error and a null action type, and
    /// nothing is stored in that case. Otherwise the user's timeline is created if no key exists
    /// yet, and then the selection is committed.
    /// </summary>
    public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm form, CancellationToken cancellationToken = default)
    {
	    if (form.CalendarList.IsNullOrEmpty())
	    {
		    var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
		    var field = new ConnectionFormError(CalendarListSettingId, translation.Mapper["office365Calendar.selectAtLeastOneCalendar"]);
		    return new ConnectionAction("settings error", type: null, formErrors: [field]);
	    }
	    
	    var timelineKey = _globalAppSettings.GetSnapshot().GetOffice365CalendarTimelineKey();
	    if (timelineKey == null)
	    {
		    // The user comes from the accessor and not from the form, so the timeline is owned by
		    // the caller.
		    await CreateTimelineAsync(_userAccessor.User, cancellationToken).ConfigureAwait(false);
	    }
	    
	    var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
	    try
	    {
		    updater.SetOffice365CalendarSelectedCalendars(form.CalendarList);
		    await updater.CommitAsync().ConfigureAwait(false);
		    return new ConnectionAction("save settings", ConnectionUrls.MyConnections);
	    }
	    finally
	    {
		    updater?.Dispose();
	    }
	}

	/// <summary>
	/// The timeline is deleted only when a key is stored. The plugin entries are removed through
	/// the unscoped updater whether or not a timeline existed.
	/// </summary>
	public async Task<ConnectionAction> DisconnectUserAsync()
	{
		// Delete the timeline
		var timelineKey = _globalAppSettings.GetSnapshot().GetOffice365CalendarTimelineKey();
		if (timelineKey != null)
		{
			await _timelineService.DeleteTimelineAsync(timelineKey, deletedByInformation: "User removed Office 365 calendar plugin").ConfigureAwait(false);
		}

		// Remove the calendar settings
		var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
		try
		{
			updater.DeleteOffice365Calendar();
			await updater.CommitAsync().ConfigureAwait(false);
			return new ConnectionAction("disconnected", type: ConnectionActionType.Disconnect);
		}
		finally
		{
			updater?.Dispose();
		}
    }
    
    public async Task SaveRefreshTokenAsync(string refreshToken)
    {
	    var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
	    try
	    {
		    // The token is stored through the same setter family as the configuration, with _ie
		    // passed along.
		    updater.SetOffice365CalendarRefreshToken(refreshToken, _ie);
		    await updater.CommitAsync().ConfigureAwait(false);
	    }
	    finally
	    {
		    updater?.Dispose();
	    }
    }
    
    /// <summary>
    /// Throws when there is no HttpContext or no stored configuration. Otherwise it starts an
    /// authentication session and returns an action that points at the URI the session service
    /// produces.
    /// </summary>
    public ConnectionAction GetOAuthUriAction()
	{
		if (_httpContextAccessor.HttpContext == null)
		{
			throw new InvalidOperationException("HttpContext not set");
		}

		var configuration = _globalAppSettings.GetSnapshot().GetOffice365CalendarConfiguration(_ie);
		if (configuration == null)
		{
			throw new InvalidOperationException("Configuration not set");
		}
		
		// A stored RedirectUri is kept. Without one, the absolute URL of the redirect endpoint for
		// the current request is used. The with expression builds a new record, so the stored
		// configuration itself is not changed.
		var session = new AuthenticationSession(configuration with { RedirectUri = configuration.RedirectUri ?? _httpContextAccessor.HttpContext.Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint()) }, false, null);
		
		var uri = _authenticationSessionService.StartSession(session);
		
		return new ConnectionAction("OAuthUri", uri);
	}

    /// <summary>
    /// Calls the data provider on every invocation, so the list reflects the calendars available at
    /// that moment.
    /// </summary>
    private async Task<SettingsCalendar[]> GetOffice365CalendarSettings()
    {
	    var selectedCalendarSettingItems = _globalAppSettings.GetSnapshot().GetOffice365CalendarSelectedCalendars();
	    var officeCalendars = await _dataProvider.GetCalendars().ConfigureAwait(false);

		var calendars = officeCalendars.Select(SettingsCalendar.CreateFromCalendar).ToArray();
	    // With no stored selection, the calendars keep whatever IsChecked value CreateFromCalendar
	    // assigned.
	    if (selectedCalendarSettingItems.IsNullOrEmpty())
	    {
		    return calendars;
	    }
	    
	    // Marks each calendar by membership in the stored selection. For example, stored [a] with
	    // calendars a and b gives a checked and b unchecked. Stored ids that match no calendar are
	    // ignored.
	    return calendars.Select(c => c with { IsChecked = selectedCalendarSettingItems.Contains(c.Id) }).ToArray();
    }
    
    private async Task CreateTimelineAsync(ServerUser user, CancellationToken cancellationToken = default)
    {
	    // The environment id ties the timeline to this plugin's fixed device id and the tenant's
	    // user id.
	    var systemEnvironment = new SystemEnvironment
	    {
		    { "deviceSystemName", TimelineDeviceName },
		    { "deviceName", TimelineDeviceName },
		    {"environmentId", PluginEnvironmentId.Create(DeviceId, this.Tenant.UserId)}
	    };
	    
	    // A new random GUID becomes the key, so each creation produces a distinct timeline.
	    var timelineKey = Guid.NewGuid().ToString();
	    var source = new TimelineSource(TimelineSourceName);
	    // The external source registers a change-log schema group named after the source at
	    // version 1.0.0.0. The environment is built from the current system information and the
	    // configured environment.
	    var createTimeline = CreateTimeline.External(timelineKey, null, systemEnvironment, user.UserId,
		    externalSource: ChangeLogSchemas.Group.CreateInherited(TimelineSourceName, new Version(1, 0, 0, 0)),
		    environment: SystemEnvironment.CreateCurrent(SystemInfo.Current,
			    _globalAppSettings.GetSnapshot().GetEnvironment()), source: source);
	    
	    var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
	    try
	    {
		    // The timeline is created before the new key is committed, so if creation fails no key
		    // is stored and the next save creates the timeline again.
		    await _timelineService.CreateTimelineAsync(createTimeline, cancellationToken).ConfigureAwait(false);
		    
		    updater.SetOffice365CalendarTimelineKey(timelineKey);
		    
		    await updater.CommitAsync().ConfigureAwait(false);
	    }
	    finally
	    {
		    updater?.Dispose();
	    }
    }

    /// <summary>
    /// Loads all users and reads each user's timeline key from a snapshot scoped to that user.
    /// Users without a key are skipped entirely. For the others, the timeline is deleted and then
    /// that user's plugin settings are removed through an updater with the same user scope. Users
    /// are processed one by one, so an exception partway leaves earlier users already cleared.
    /// </summary>
    private async Task RemovePluginUsersData(CancellationToken cancellationToken)
    {
	    var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
	    foreach (var user in users)
	    {
		    var timelineKey = _globalAppSettings.GetSnapshot([new SettingsScope("User", user.UserId.ToString())]).GetOffice365CalendarTimelineKey();
		    if (timelineKey != null)
		    {
			    // Delete the timeline
			    await _timelineService.DeleteTimelineAsync(timelineKey, deletedByInformation: "Admin removed Google Calendar plugin").ConfigureAwait(false);
			    
			    // Delete the calendar settings
			    var updater = await _globalAppSettings.GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())]).ConfigureAwait(false);
			    try
			    {
				    updater.DeleteOffice365Calendar();
				    await updater.CommitAsync().ConfigureAwait(false);
			    }
			    finally
			    {
				    updater?.Dispose();
			    }
		    }
	    }
    }

	/// <summary>
	/// Always writes to the global scope, whichever user makes the call.
	/// </summary>
	private async Task SaveConfiguration(Configuration configuration)
	{
		var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
		try
		{
			updater.SetOffice365CalendarConfiguration(configuration, _ie);
			await updater.CommitAsync().ConfigureAwait(false);
		}
		finally
		{
			updater?.Dispose();
		}
	}
    
    private async Task RemoveConfiguration()
	{
		var globalUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
		try
		{
			globalUpdater.DeleteOffice365Calendar();
			await globalUpdater.CommitAsync().ConfigureAwait(false);
		}
		finally
		{
			globalUpdater?.Dispose();
		}
	}

    /// <summary>
    /// The translated prefix and the message are joined directly and the result is URL-encoded,
    /// because the text travels inside the message page URL. A missing prefix key yields null,
    /// which interpolation turns into an empty string.
    /// </summary>
    private string CreateErrorMessage(Translation translation, string message)
    { 
        return HttpUtility.UrlEncode($"{translation.Mapper.GetValueOrDefault("googleCalendar.connectionError")}{message}");
    }
}

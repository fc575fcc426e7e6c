/*
 * Builds the general settings payload for a user and the list of selectable time zones. The
 * settings combine app settings, multitenancy settings, the user, the names of enabled features,
 * and three flags. The flags come from the timelines visible to the current user, compared by
 * owner and by the server's environment id. Time zones start with a system default entry, followed
 * by the system list.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeZones;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.FeatureManagement;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Settings.General;

public class GeneralSettingsControllerService
{

    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly GlobalAppSettings _appSettings;
    private readonly TranslationCache _translationCache;
    private readonly IFeatureManager _featureManager;

    public GeneralSettingsControllerService(TimelineServiceHelper timelineServiceHelper, IMultitenancySettings multitenancySettings, GlobalAppSettings appSettings,
        TranslationCache translationCache, IFeatureManager featureManager)
    {
        _timelineServiceHelper = timelineServiceHelper;
        _multitenancySettings = multitenancySettings;
        _appSettings = appSettings;
        _translationCache = translationCache;
        _featureManager = featureManager;
    }
    
    public async Task<GeneralSettings> CreateGeneralSettingsAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var timelines = await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(cancellationToken);

        // We need an environment identifier because the timeline may belong to another users and environment
        var serverEnvironmentId = _appSettings.GetSnapshot().GetEnvironmentEnvironmentId();

        // True only when the user owns at least one visible timeline on an environment other than
        // this server's.
        var hasOtherEnvironmentDataOrOtherUsersData = timelines.Any(t => t.EnvironmentId != serverEnvironmentId && t.OwnerId == user.UserId);
        // True when the user owns at least one visible timeline on this server's environment. For
        // example, with the server on env A and timelines (A, this user) and (B, another user),
        // the three flags are false, true, true.
        var hasOwnDataOnCurrentEnvironment = timelines.Any(t => t.EnvironmentId == serverEnvironmentId && t.OwnerId == user.UserId);
        // True when any visible timeline exists, whatever its owner or environment.
        var hasOtherEnvironmentData = timelines.Any();
        
        // Every feature name is checked on its own and only the enabled names are kept.
        var enabledFeatures = await _featureManager
            .GetFeatureNamesAsync()
            .Where(async (n, _) => await _featureManager.IsEnabledAsync(n))
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        
        return new GeneralSettings(_appSettings, hasOtherEnvironmentDataOrOtherUsersData, hasOwnDataOnCurrentEnvironment, hasOtherEnvironmentData, user,
            enabledFeatures, _multitenancySettings);
    }

    public async Task<TimeZoneViewModel[]> GetTimeZones(CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        // Union keeps the default entry first and drops later entries that are equal to an earlier
        // one under the view model's equality.
        return new[] { TimeZoneViewModel.SystemDefault(translation) }
            .Union(SystemTimeZones.Get().Select(t => new TimeZoneViewModel(t.IanaId, t.DisplayName))).ToArray();
    }
}

/*
 * Registers the server's startup services in one fluent chain on the startup service registry. The
 * chain covers plugin loading, storage, settings migrations, database initialisation, user and
 * password-reset cleanup, and tag combinations. It also covers mail and report senders, the
 * version check timer, notifications, categories, plugin schedulers, API configuration, team
 * upkeep and data retention. Each Add returns the registry, and entries go in in the order
 * written.
 */
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Server.LatestVersionChecks;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Server.Teams.ExternalSources;
using Oblatix.CyveTor.Server.TagCombinationLists;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Screenshots;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.TimeZoneClearCache;
using Oblatix.CyveTor.Shared.Timelines.DataRetention;

namespace Oblatix.CyveTor.Server
{
    public static class ServerStartupServiceRegistryExtensions
    {
        public static IStartupServiceRegistry AddServerServices(this IStartupServiceRegistry startupServiceRegistry)
        {
            // Plugin loading happens in two places. PluginStartupService loads the Storage and
            // ScreenshotStorage plugins first, ahead of AddStorageServices.
            // ServerPluginStartupService loads Server plugins after the settings migrations and
            // the tag combination store registry, and before screenshot storage configuration and
            // database initialisation. Moving a line changes its place in the registry, so a
            // service that needs another's results should stay listed after it.
            return startupServiceRegistry
                .Add<PluginStartupService>()
                .AddStorageServices()
                .Add<SetEnvironmentDeviceNameFromUrlService>()
                .Add<MigrateDefaultSettingsStartupService>()
                .Add<MigrateFromServerSettingsToGlobalAppSettingsService>()
                .Add<MigrateUserSettingsToGlobalAppSettingsService>()
                .Add<TagCombinationPluginStoreRegistryStartupService>()
                .Add<ServerPluginStartupService>()
                .Add<ScreenshotStorageConfigurationService>()
                .Add<AddAdministratorStartupService>()
                .Add<ServerDatabaseInitializationService>()
                .Add<RenameDuplicateUsernamesService>()
                .Add<RemoveUserReferencesService>()
                .Add<DeleteDeletedUserReferencesService>()
                .Add<RemoveElapsedPasswordResetsService>()
                .Add<TagCombinationListStartupService>()
                .Add<ReportsEmailSenderStartupService>()
                .Add<TimesheetMailStartupService>()
                .Add<ScreenshotStorageStartupService>()
                .Add<LatestVersionCheckTimer>()
                .Add<TimeZoneClearCacheStartupService>()
                .Add<NotificationStartupService>()
                .Add<WorkFreeDaysStartupService>()
                .Add<CategoriesStartupService>()
                .Add<RegisterTimelineViewPropertiesStartupService>()
                .Add<PluginSchedulersStartUpService>()
                .Add<ApiConfigurationStartupService>()
                .Add<ExternalSourceTeamStartupService>()
                .Add<PrimaryTeamsStartupService>()
                .Add<TeamGarbageCollectorStartupService>()
                .Add<DataRetentionStartupService>()
                ;
        }
    }
}

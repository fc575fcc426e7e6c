/*
 * Checks once at startup and then once a day whether a newer server version is available, and
 * posts a system notification about it. When the automaticVersionCheck.enabled setting is on,
 * StartAsync creates a token source linked to the startup token, a one-day timer and an immediate
 * check. Each check gathers optional reports-server and core-server information according to the
 * server's roles and passes both to LatestVersionChecker. The returned version goes to
 * CreateNewVersionNotification. StopAsync cancels the linked token that every check receives.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.LatestVersionChecks
{
    public class LatestVersionCheckTimer : IStartupService
    {
        private readonly LatestVersionChecker _latestVersionChecker;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly ITimelineDatabase _timelineDatabase;
        private readonly NotificationService _notificationService;
        private readonly ILogger<LatestVersionCheckTimer> _logger;

        /// <summary>
        /// One day in milliseconds (86,400,000), the unit System.Timers.Timer expects.
        /// </summary>
        private readonly double _checkInterval = TimeSpan.FromDays(1).TotalMilliseconds;
        private CancellationTokenSource _cancellationTokenSource;
        private System.Timers.Timer _versionCheckTimer;

        public bool Enabled { get; private set; }

        public LatestVersionCheckTimer(LatestVersionChecker latestVersionChecker,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            IActivityReportDatabase activityReportDatabase,
            ITimelineDatabase timelineDatabase,
            NotificationService notificationService,
            ILogger<LatestVersionCheckTimer> logger)
        {
            _latestVersionChecker = latestVersionChecker;
            _appSettingsSnapshot = appSettingsSnapshot;
            _activityReportDatabase = activityReportDatabase;
            _timelineDatabase = timelineDatabase;
            _notificationService = notificationService;
            _logger = logger;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // A missing setting leaves the check enabled.
            Enabled = _appSettingsSnapshot.Get<bool?>("automaticVersionCheck.enabled") ?? true;

            if (Enabled)
            {
                // Because the sources are linked, cancelling either the startup token or this
                // source cancels running checks.
                _cancellationTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                _versionCheckTimer = new System.Timers.Timer(_checkInterval);
                _versionCheckTimer.Elapsed += VersionCheckTimer_Elapsed;
                _versionCheckTimer.Start();

                // The first check starts right away and is not awaited, so startup does not wait
                // for it. The timer fires only after a full interval.
                CheckForLatestVersionAsync(_cancellationTokenSource.Token).Forget();
            }
            else _logger.LogInformation("Automatic version check disabled.");

            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The source is null when checks were disabled or never started, hence the
            // null-conditional call.
            _cancellationTokenSource?.Cancel();
            return Task.FromResult(true);
        }

        private void VersionCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread and starts a check without awaiting it.
            CheckForLatestVersionAsync(_cancellationTokenSource.Token).Forget();
        }

        private async Task CheckForLatestVersionAsync(CancellationToken cancellationToken)
        {
            var reportsServerInfo = await GetReportsServerInfoAsync(cancellationToken)
                .ConfigureAwait(false);

            var coreServerInfo = await GetCoreServerInfoAsync(cancellationToken)
                .ConfigureAwait(false);

            var newVersion = await _latestVersionChecker.CheckForLatestVersion(coreServerInfo, reportsServerInfo)
                .ConfigureAwait(false);

            await CreateNewVersionNotification(newVersion, cancellationToken)
                .ConfigureAwait(false);
        }

        private async Task<string> GetReportsServerInfoAsync(CancellationToken cancellationToken)
        {
            // A server without the reports role passes null, as the core-server method below does
            // for the core role.
            if (GlobalAppSettingsExtensions.IsReportsServer(_appSettingsSnapshot))
            {
                return await _activityReportDatabase.GetLatestReportsAsync(5, cancellationToken).ConfigureAwait(false);
            }
            return null;
        }

        private async Task<string> GetCoreServerInfoAsync(CancellationToken cancellationToken)
        {
            if (GlobalAppSettingsExtensions.IsCoreServer(_appSettingsSnapshot))
            {
                return await _timelineDatabase.GetLatestTimelinesInfoAsync(cancellationToken).ConfigureAwait(false);
            }
            return null;
        }

        private async Task CreateNewVersionNotification(Version newVersion, CancellationToken cancellationToken)
        {
            // With OpenIdConnect authentication no notification is created, although the version
            // check itself has already run.
            if (GlobalAppSettingsExtensions.AuthenticationType(_appSettingsSnapshot) == "OpenIdConnect") return;

            // Only a version strictly newer than the running application produces a notification.
            // A null result means there is nothing to report.
            if (newVersion == null || newVersion <= SystemInfo.Current.ApplicationVersion) return;

            // The key embeds the version string, so each new version is announced once. Later
            // checks finding the same version stop at the exists test below.
            var notificationKey = $"CyveTor/NewUpdateAvailable/{newVersion}";

            var exists = await _notificationService.NotificationExistsAsync(notificationKey, cancellationToken)
                .ConfigureAwait(false);
            if (exists) return;

            // The notification carries the message key and the version string under "[version]"
            // for the message text.
            await _notificationService.CreateAsync(
                    CreateNotification.System(notificationKey, NotificationType.Info,
                        "https://www.vendor.example/download/server",
                        "notifications.newVersionAvailable",
                        new Dictionary<string, string>() { { "[version]", newVersion.ToString() } }),
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }
}

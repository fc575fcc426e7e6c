/*
 * Runs after an installer upgrade. When the settings select MsSql, it test-opens the core and
 * reporting connection strings. Any string that fails on an untrusted server certificate gets
 * TrustServerCertificate=True appended, and all such changes are written back to the settings file
 * in one commit. Any error while patching is logged and swallowed, so the Windows service start is
 * still attempted afterwards.
 */
using Autofac;
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Oblatix.CyveTor.Server.Setup
{
    /// <summary>
    /// Setup workflow based on the InstallerSetup run.
    /// </summary>
    public class MsiUpgradeService
    {
        private readonly DatabaseServiceProviderFactory _databaseServiceProviderFactory;
        private readonly SettingsFileUpdater _fileUpdater;
        private readonly ILogger<MsiUpgradeService> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="MsiUpgradeService"/> class.
        /// </summary>
        /// <param name="databaseServiceProviderFactory">Database service provider factory.</param>
        /// <param name="fileUpdater">File updater.</param>
        /// <param name="logger">Logger.</param>
        public MsiUpgradeService(
            DatabaseServiceProviderFactory databaseServiceProviderFactory,
            SettingsFileUpdater fileUpdater,
            ILogger<MsiUpgradeService> logger)
        {
            _databaseServiceProviderFactory = databaseServiceProviderFactory;
            _fileUpdater = fileUpdater;
            _logger = logger;
        }

        /// <inheritdoc/>
        public async Task ExecuteAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                await PatchMsSqlConnectionStringsIfNeededAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error patching MsSql connection strings'");
            }

            StartWindowsServiceIfInstalled();
        }

        private async Task PatchMsSqlConnectionStringsIfNeededAsync(CancellationToken cancellationToken)
        {
            var snapshot = _fileUpdater.GetSnapshot();

            // The comparison is exact, so a provider spelled "mssql" skips patching, unlike
            // DatabaseServiceProviderFactory, which ignores case.
            if (snapshot.Get<string>("database.provider") != "MsSql")
            {
                return;
            }

            // A separate container forced to the MsSql provider supplies the ISqlDatabaseProvider
            // that the probes below use.
            var databaseServiceProvider = _databaseServiceProviderFactory.Create("MsSql");
            // Changes are collected first, so the settings file is only opened for update when at
            // least one string needs patching.
            var updates = new List<(string settingsPath, string updatedConnectionString)>();

            async Task CheckDatabaseConnection(string settingsPath)
            {
                var connectionString = snapshot.Get<string>(settingsPath);

                // Missing settings are skipped, as is any string that already names
                // TrustServerCertificate in any letter case and with any value, so repeated runs
                // never append the option twice.
                if (connectionString is null || connectionString.Contains(nameof(SqlConnectionStringBuilder.TrustServerCertificate), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var connectionInfo = new SqlConnectionInfo(null, "MsSql", connectionString, null, new SqlConnectionPoolInfo("master"));
                try
                {
                    // Only opening the connection is tested, and this call ignores the caller's
                    // token.
                    await databaseServiceProvider.GetRequiredService<ISqlDatabaseProvider>().GetDatabase(connectionInfo).OpenConnectionAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (SqlException sqlException) when (sqlException.Number == -2146893019 || sqlException.InnerException is System.Security.Authentication.AuthenticationException) // The certificate chain was issued by an authority that is not trusted.
                {
                    // Trailing semicolons and spaces are trimmed first, e.g.
                    // "Server=db;Database=x; " becomes "Server=db;Database=x;
                    // TrustServerCertificate=True;".
                    updates.Add((settingsPath, connectionString.TrimEnd(';', ' ') + $"; {nameof(SqlConnectionStringBuilder.TrustServerCertificate)}=True;"));
                    _logger.LogInformation("MsSql connection string '{settingsPath}' patched", settingsPath);
                }
                catch (Exception ex)
                {
                    // Any other failure leaves that string unchanged; only the certificate case is
                    // patched.
                    _logger.LogError(ex, "Error patching MsSql connection string '{settingsPath}'", settingsPath);
                }
            }

            // Both probes read from the snapshot taken at the start, core string first, then
            // reporting.
            await CheckDatabaseConnection("database.connectionString");
            await CheckDatabaseConnection("reporting.database.connectionString");

            if (updates.Any())
            {
                var updater = await _fileUpdater.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

                foreach (var (settingsPath, updatedConnectionString) in updates)
                {
                    updater.Update(settingsPath, updatedConnectionString);
                }

                // Both collected updates are saved together, so a partial write of only one path
                // cannot come from this loop.
                await updater.CommitAsync(cancellationToken);
            }
        }

        private void StartWindowsServiceIfInstalled()
        {
            // The service is started only on Windows, and only when it is installed and not
            // already running.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && WindowsServiceHelper.IsInstalled() && !WindowsServiceHelper.IsRunning())
            {
                WindowsServiceHelper.Start();
            }
        }
    }
}

/*
 * Uses an administrator connection to prepare the server for the application: it makes sure the
 * application login exists and can log in, creates the core and reports databases if they are
 * missing, and makes that login the owner of both. Objects that already exist are reused rather
 * than recreated, so running it again against a prepared server only verifies the login and resets
 * ownership.
 */
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;

namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

/// <summary>
/// One server and one login serve both databases; DatabaseProvider selects the settings branch in
/// DatabaseConnectionHandler.
/// </summary>
public record DatabaseSetupConnectionInfo(
    string DatabaseProvider,
    string ServerName,
    string Username,
    string Password,
    string CoreDatabaseName,
    string ReportsDatabaseName
);

public class DatabaseSetupService(
    ISetupDatabaseProvider? setupDatabaseProvider = null)
{
    /// <summary>
    /// Optional; when absent, CreateDatabaseAsync throws before any connection is opened.
    /// </summary>
    private readonly ISetupDatabaseProvider? _setupDatabaseProvider = setupDatabaseProvider;

    public async Task CreateDatabaseAsync(
        DatabaseSetupConnectionInfo connectionInfo,
        string adminUsername,
        string adminPassword,
        CancellationToken cancellationToken = default)
    {
        if (_setupDatabaseProvider == null)
        {
            throw new ArgumentNullException(nameof(_setupDatabaseProvider));
        }
        
        // Opened with the admin credentials rather than the application login, and disposed when
        // the method ends.
        using var adminDatabaseConnection =
            await _setupDatabaseProvider.OpenConnectionAsync(connectionInfo.ServerName, adminUsername,
                adminPassword, cancellationToken).ConfigureAwait(false);
            
        // For an existing user the given password is checked with a separate login, and a wrong
        // password stops the process with "setup.loginFailed" before any database is created.
        if (await adminDatabaseConnection.UserExistsAsync(connectionInfo.Username, cancellationToken)
            .ConfigureAwait(false))
        {
            // Verify that the user can log in
            if (!await _setupDatabaseProvider.TryLoginAsync(
                    connectionInfo.ServerName, connectionInfo.Username, connectionInfo.Password, cancellationToken))
            {
                throw new UserDisplayException("setup.loginFailed");
            }
        }
        else
        {
            await adminDatabaseConnection
                .CreateUserAsync(connectionInfo.Username, connectionInfo.Password, cancellationToken)
                .ConfigureAwait(false);
        }
        
        // Failures in either the existence check or the creation are wrapped, so the message names
        // which database failed while the inner exception keeps the cause.
        try
        {
            if (!await adminDatabaseConnection.DatabaseExistsAsync(connectionInfo.CoreDatabaseName, cancellationToken)
                    .ConfigureAwait(false))
            {
                await adminDatabaseConnection
                    .CreateDatabaseAsync(connectionInfo.CoreDatabaseName, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("Error creating core database", exception);
        }

        try
        {
            if (!await adminDatabaseConnection.DatabaseExistsAsync(connectionInfo.ReportsDatabaseName, cancellationToken)
                    .ConfigureAwait(false))
            {
                await adminDatabaseConnection
                    .CreateDatabaseAsync(connectionInfo.ReportsDatabaseName, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("Error creating reports database", exception);
        }
        
        // Ownership is set even when the database already existed; errors here are not wrapped.
        await adminDatabaseConnection
            .SetDatabaseOwnerAsync(connectionInfo.CoreDatabaseName, connectionInfo.Username, cancellationToken)
            .ConfigureAwait(false);
        await adminDatabaseConnection
            .SetDatabaseOwnerAsync(connectionInfo.ReportsDatabaseName, connectionInfo.Username, cancellationToken)
            .ConfigureAwait(false);
    }
}

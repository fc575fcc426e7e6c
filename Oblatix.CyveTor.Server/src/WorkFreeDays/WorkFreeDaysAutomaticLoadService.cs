namespace Oblatix.CyveTor.Server.WorkFreeDays;

using Settings;
using Security;
using Shared.AppSettings;
using Shared.Helpers;
using Shared.Multitenancy;
using Shared.Users;
using Shared.TimeProviders;

/// <summary>
/// Service that is fetching work free days from api.
/// </summary>
public class WorkFreeDaysAutomaticLoadService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserDatabase _userDatabase;
    private readonly UserContextFactory _userContextFactory;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly WorkFreeDaysHttpClient _workFreeDaysHttpClient;
    /// <summary>
    /// The range is inclusive at both ends, so a current year of 2025 covers 2025 to 2035, which is
    /// 11 years.
    /// </summary>
    private const int YearRange = 10;

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkFreeDaysAutomaticLoadService"/> class.
    /// </summary>
    /// <param name="globalAppSettings">Global application settings.</param>
    /// <param name="multitenancySettings">Multitenancy settings.</param>
    /// <param name="userDatabase">User database.</param>
    /// <param name="userContextFactory">User context factory.</param>
    /// <param name="userContextScopeFactory">User context scope factory.</param>
    /// <param name="workFreeDaysHttpClient">Work free days http client.</param>
    public WorkFreeDaysAutomaticLoadService(
        GlobalAppSettings globalAppSettings,
        IMultitenancySettings multitenancySettings,
        IUserDatabase userDatabase,
        UserContextFactory userContextFactory,
        IUserContextScopeFactory userContextScopeFactory,
        WorkFreeDaysHttpClient workFreeDaysHttpClient)
    {
        _globalAppSettings = globalAppSettings;
        _multitenancySettings = multitenancySettings;
        _userDatabase = userDatabase;
        _userContextFactory = userContextFactory;
        _userContextScopeFactory = userContextScopeFactory;
        _workFreeDaysHttpClient = workFreeDaysHttpClient;
    }

    /// <summary>
    /// Start refreshing work free days if multitenancy is enabled for all users, otherwise for current user.
    /// </summary>
    /// <param name="cancellationToken">A token to signal abortion of the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task StartRefreshingWorkFreeDaysAsync(CancellationToken cancellationToken)
    {
        // Each user is processed inside its own context scope, so the settings read and written
        // below belong to that user's tenant.
        if (_multitenancySettings.Enabled)
        {
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken)
                .ConfigureAwait(false);

            foreach (var user in users)
            {
                var userContext = await _userContextFactory.CreateAsync(user, cancellationToken)
                    .ConfigureAwait(false);

                // The scope is disposed after each user, before the next user's context is
                // created.
                using (_userContextScopeFactory.Create(userContext))
                {
                    await RefreshWorkFreeDaysForTenantAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        else
        {
            await RefreshWorkFreeDaysForTenantAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Refresh work free days for tenant, that contains data youngest than current date.
    /// </summary>
    /// <param name="cancellationToken">A token to signal abortion of the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    private async Task RefreshWorkFreeDaysForTenantAsync(CancellationToken cancellationToken)
    {
        var currentAppSettings = _globalAppSettings.GetSnapshot();

        var countryCode = currentAppSettings.GetWorkFreeDaysCountryCode();
        if (countryCode is null)
        {
            // Without a configured country nothing is downloaded and the stored days stay as they
            // are.
            return;
        }
        
        // get manually entered years that should be ignored in automatic processing
        var workFreeDaysManualEntryYears = currentAppSettings.GetWorkFreeDaysManualEntryYears();
        
        var currentYear = Clock.DateTimeUtcNow().Year;
        
        // group data as dictionary where the key is a year of the WorkFreeDays
        var workFreeDays = currentAppSettings.GetWorkFreeDays().Values
            .GroupBy(x => x.Date.Year)
            .ToDictionary(x => x.Key, w => w.ToArray());
        
        // The end year is passed as currentYear + YearRange, matching the 11 years counted by the
        // range below.
        var workFreeDaysYears = await _workFreeDaysHttpClient.GetWorkFreeDaysForYearsRange(currentYear,
            currentYear + YearRange,
            countryCode,
            cancellationToken)!;
        
        // group data as dictionary where the key is a year of the WorkFreeDays
        var workFreeDaysYearsTyped = workFreeDaysYears
            .GroupBy(x => x.Date.Year)
            .ToDictionary(x => x.Key, y => y.ToArray());
        
        // Manually entered years are removed from the update set, so their stored days are never
        // replaced by downloaded ones.
        var yearsToUpdate = workFreeDaysManualEntryYears.IsNullOrEmpty()
            ? Enumerable.Range(currentYear, YearRange + 1)
            : Enumerable.Range(currentYear, YearRange + 1).Except(workFreeDaysManualEntryYears);
        
        foreach (var updateYear in yearsToUpdate)
        {
            // keep old value if no data was received for the year
            if (workFreeDaysYearsTyped.TryGetValue(updateYear, out var yearWorkFreeDays))
            {
                // A year is replaced as a whole; its downloaded list overwrites every stored day
                // of that year rather than being merged.
                workFreeDays[updateYear] = yearWorkFreeDays;
            }
        }

        // update app settings
        using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

        // All years are written back, including past years and years outside the range, so entries
        // that are not updated are kept. Entries that SpecialWorkDaySettings.Create turns into
        // null are dropped.
        updater.SetWorkFreeDays(
            workFreeDays.SelectMany(x => x.Value)
                .Select(SpecialWorkDaySettings.Create)
                .WhereNotNull()
                .ToArray()
        );

        // Nothing is saved until this commit; if the method throws before this point, the stored
        // settings stay unchanged.
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

/*
 * Fetches calendar data for the server's Office 365 account. Each method first obtains credentials
 * from ServerAuthenticationService, then passes their access token to DataAccessApi, so every call
 * can use or refresh the cached token.
 */
using CyveTor.Office365Calendar;
using CyveTor.Office365Calendar.Models;
using CyveTor.Server.Plugins.Office365Calendar.Authentication;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace CyveTor.Server.Plugins.Office365Calendar.DataAccess;

public class DataProvider
{
    private readonly DataAccessApi _dataAccessApi;
    private readonly ServerAuthenticationService _serverAuthenticationService;

    public DataProvider(ServerAuthenticationService serverAuthenticationService, DataAccessApi dataAccessApi)
    {
        _serverAuthenticationService = serverAuthenticationService;
        _dataAccessApi = dataAccessApi;
    }

    public async Task<Office365TimeZone> GetCalendarTimeZoneSetting()
    {
        var credentials = await _serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);
        return await _dataAccessApi.GetCalendarTimeZoneSetting(credentials.AccessToken).ConfigureAwait(false);
    }

    public async Task<Office365CalendarData[]> GetCalendars()
    {
        var credentials = await _serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);
        return await _dataAccessApi.GetCalendars(credentials.AccessToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The item stream authenticates only when enumeration starts, not when this method is called.
    /// Each new enumeration authenticates again.
    /// </summary>
    public IAsyncEnumerable<CalendarItem> GetItemsForCalendar(string calendarId, DateTime from, DateTime to)
    {
        return GetItems();

        async IAsyncEnumerable<CalendarItem> GetItems()
        {
            var credentials = await _serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);
            // Items are yielded one at a time as DataAccessApi produces them, without collecting
            // them first.
            await foreach (var item in _dataAccessApi.GetCalendarItemsForCalendar(credentials.AccessToken,
                               calendarId, from, to).ConfigureAwait(false))
            {
                yield return item;
            }
        }
    }
}

/*
 * Fetches the signed-in user's calendar data from Microsoft Graph over HTTP: calendar-view events
 * across all calendars or one calendar, the list of calendars, and the mailbox time zone. Every
 * method builds a bearer-token GET, takes a client from the injected factory, throws with the
 * status code and response body on any non-success reply, and reads the JSON body into response
 * types. The three list methods keep requesting the NextPage link of each reply until it is null,
 * so one result may cost several round trips. The host comes from settings on each URL build,
 * falling back to the public Graph host when the setting is missing or empty.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using CyveTor.Office365Calendar.Models;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Office365Calendar;

public class DataAccessApi
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Read through a fresh snapshot every time BaseUrl is evaluated, so a changed graph URL
    /// setting takes effect on the next URL built.
    /// </summary>
    private readonly GlobalAppSettings _appSettings;

    public DataAccessApi(IHttpClientFactory httpClientFactory, GlobalAppSettings appSettings)
    {
        _httpClientFactory = httpClientFactory;
        _appSettings = appSettings;
    }

    /// <summary>
    /// Microsoft Graph's host ("office365Calendar.graphUrl"); a run points it at a stand-in.
    /// </summary>
    private string BaseUrl =>
        _appSettings.GetSnapshot().Get<string?>("office365Calendar.graphUrl") is { Length: > 0 } url ? url : "https://graph.microsoft.com";

    /// <summary>
    /// Gathers every page into one array before returning; if any page fails, the exception ends
    /// the call and no items are returned.
    /// </summary>
    public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
    {
        // Each bound is written in the round-trip O format and a literal Z is appended, so the
        // value is passed through unconverted and marked as UTC for the query.
        var url = $"{BaseUrl}/v1.0/me/calendarview?startdatetime={from:O}Z&enddatetime={to:O}Z";
        var items = new List<CalendarItem>();
        do
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            // The using declaration disposes this client at the end of each loop pass, so every
            // page gets its own client from the factory.
            using var httpClient = _httpClientFactory.CreateClient();
            // CancellationToken.None means the caller has no way to cancel a slow request.
            var response = await httpClient.SendAsync(request, CancellationToken.None)
                                           .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var statusCode = response.StatusCode;
                var content = await response.Content.ReadAsStringAsync()
                                            .ConfigureAwait(false);

                throw new Exception($"Could not fetch calendar items. " + $"\nStatus Code: {statusCode}. " +
                                    $"\nContent: {content}");
            }

            // A JSON null body yields null here; that page then adds nothing and, because NextPage
            // is read through ?., the loop also ends.
            var contentFromJson = await response.Content.ReadFromJsonAsync<GetCalendarItemsResponse>()
                                                .ConfigureAwait(false);

            if (contentFromJson != null)
            {
                // DistinctBy keeps the first entry per Id within this page only; the same Id
                // arriving on two pages is added twice.
                items.AddRange(
                               from dto in contentFromJson.Value.DistinctBy(x => x.Id)
                               select new CalendarItem(
                                                       dto.Id,
                                                       dto.Categories,
                                                       dto.Subject,
                                                       Start.FromDto(dto.Start),
                                                       End.FromDto(dto.End),
                                                       Location.FromDto(dto.Location),
                                                       dto.IsAllDay)
                              );
            }

            // The next-page link from the reply is requested verbatim as the next URL, with no
            // base-URL prefix; null stops paging.
            url = contentFromJson?.NextPage;
        } while (url != null);

        return items.ToArray();
    }

    /// <summary>
    /// Streams the same item shape for one calendar: a page's items are yielded before the next
    /// page is requested, so a failure on a later page surfaces mid-enumeration after earlier items
    /// were already consumed.
    /// </summary>
    public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(
        string accessToken,
        string calendarId,
        DateTime from,
        DateTime to)
    {
        var url = $"{BaseUrl}/v1.0/me/calendars/{calendarId}/calendarView" +
                  $"?startdatetime={from:O}Z&enddatetime={to:O}Z";

        do
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var httpClient = _httpClientFactory.CreateClient();
            var response = await httpClient.SendAsync(request, CancellationToken.None).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var statusCode = response.StatusCode;
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                throw new Exception($"Could not fetch calendar items. \nStatus Code: {statusCode}. " +
                                    $"\nContent: {content}");
            }

            var contentFromJson = await response.Content.ReadFromJsonAsync<GetCalendarItemsResponse>()
                                                .ConfigureAwait(false);

            if (contentFromJson != null)
            {
                foreach (var dto in contentFromJson.Value.DistinctBy(x => x.Id))
                {
                    yield return new CalendarItem(
                                                  dto.Id,
                                                  dto.Categories,
                                                  dto.Subject,
                                                  Start.FromDto(dto.Start),
                                                  End.FromDto(dto.End),
                                                  Location.FromDto(dto.Location),
                                                  dto.IsAllDay
                                                 );
                }
            }

            url = contentFromJson?.NextPage;
        } while (url != null);
    }

    /// <summary>
    /// Lists the user's calendars across all pages into one array.
    /// </summary>
    public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
    {
        var url = $"{BaseUrl}/v1.0/me/calendars";

        var calendars = new List<Office365CalendarData>();

        do
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var httpClient = _httpClientFactory.CreateClient();
            var response = await httpClient.SendAsync(request, CancellationToken.None)
                                           .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var statusCode = response.StatusCode;
                var content = await response.Content.ReadAsStringAsync()
                                            .ConfigureAwait(false);

                throw new Exception($"Could not fetch calendar items. " + $"\nStatus Code: {statusCode}. " +
                                    $"\nContent: {content}");
            }

            var contentFromJson = await response.Content.ReadFromJsonAsync<GetCalendarResponse>()
                                                .ConfigureAwait(false);


            if (contentFromJson != null)
            {
                calendars.AddRange(
                                   from dto in contentFromJson.Value.DistinctBy(x => x.Id)
                                   select new Office365CalendarData(
                                                                    dto.Id,
                                                                    dto.Name,
                                                                    string.IsNullOrWhiteSpace(dto.Color)
                                                                        ? null
                                                                        : dto.Color,
                                                                    dto.IsDefault
                                                                   ));
            }

            url = contentFromJson?.NextPage;
        } while (url != null);

        return calendars.ToArray();
    }

    /// <summary>
    /// Makes a single request with no paging and returns the reply's TimeZone value wrapped in
    /// Office365TimeZone.
    /// </summary>
    public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/v1.0/me/mailboxSettings/timezone");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var httpClient = _httpClientFactory.CreateClient();
        var response = await httpClient.SendAsync(request, CancellationToken.None)
                                       .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var statusCode = response.StatusCode;
            var content = await response.Content.ReadAsStringAsync()
                                        .ConfigureAwait(false);

            throw new Exception($"Could not get calendar settings. " + $"\nStatus Code: {statusCode}. " +
                                $"\nContent: {content}");
        }

        var contentFromJson = await response.Content.ReadFromJsonAsync<Office365TimeZoneDto>()
                                            .ConfigureAwait(false);

        if (contentFromJson != null)
        {
            return new Office365TimeZone(contentFromJson.TimeZone);
        }

        // Reached only when the body deserializes to null; a successful status with a JSON null
        // body still fails here.
        throw new Exception("Could not get calendar timezone setting");
    }
}

using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Web;
using CyveTor.Server.Plugins.GoogleCalendar.Authentication;
using CyveTor.Server.Plugins.GoogleCalendar.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.GoogleCalendar.DataAccess;

public record Calendar(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("backgroundColor")] string BackgroundColor,
    [property: JsonPropertyName("description")] string Description);

/// <summary>
/// An event's start or end: a time with its offset, or only a date for an all-day event.
/// </summary>
public record EventTime(
    [property: JsonPropertyName("dateTime")] DateTimeOffset? DateTime,
    [property: JsonPropertyName("date")] DateOnly? Date)
{
    public DateTimeOffset Value => DateTime ?? new DateTimeOffset(Date!.Value.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
}

public record Event(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("summary")] string? Summary,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("start")] EventTime Start,
    [property: JsonPropertyName("end")] EventTime End);

public record ItemsPage<T>(
    [property: JsonPropertyName("items")] T[]? Items,
    [property: JsonPropertyName("nextPageToken")] string? NextPageToken);

/// <summary>
/// Google's calendar API, called with the signed-in user's access token.
/// </summary>
public class DataAccessApi(ServerAuthenticationService serverAuthenticationService, IHttpClientFactory httpClientFactory,
    GlobalAppSettings appSettings)
{
    public Task<Calendar[]> GetCalendarList() => GetAllPagesAsync<Calendar>("/calendar/v3/users/me/calendarList?");

    /// <summary>
    /// The calendar's events that overlap the range, recurring ones as single events.
    /// </summary>
    public Task<Event[]> GetEvents(string calendarId, DateTimeOffset from, DateTimeOffset to) =>
        GetAllPagesAsync<Event>($"/calendar/v3/calendars/{Uri.EscapeDataString(calendarId)}/events?singleEvents=true" +
                                $"&timeMin={HttpUtility.UrlEncode(from.ToString("yyyy-MM-ddTHH:mm:sszzz"))}" +
                                $"&timeMax={HttpUtility.UrlEncode(to.ToString("yyyy-MM-ddTHH:mm:sszzz"))}&");

    private async Task<T[]> GetAllPagesAsync<T>(string pathAndQuery)
    {
        var credentials = await serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);
        var items = new List<T>();
        string? pageToken = null;
        do
        {
            var url = appSettings.GetSnapshot().GetGoogleCalendarApiUrl() + pathAndQuery + "maxResults=250" +
                      (pageToken == null ? "" : "&pageToken=" + HttpUtility.UrlEncode(pageToken));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);

            using var httpClient = httpClientFactory.CreateClient();
            var response = await httpClient.SendAsync(request, CancellationToken.None).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Could not fetch Google calendar data. \nStatus Code: {response.StatusCode}. " +
                                    $"\nContent: {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}");
            }

            var page = await response.Content.ReadFromJsonAsync<ItemsPage<T>>().ConfigureAwait(false);
            items.AddRange(page?.Items ?? []);
            pageToken = page?.NextPageToken;
        } while (pageToken != null);

        return items.ToArray();
    }
}

using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Web;
using CyveTor.Server.Plugins.Zoom.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Zoom.DataAccess;

/// <summary>
/// A meeting of the signed-in user; StartTime is UTC and missing for meetings without a fixed time,
/// Duration is in minutes, Timezone is the meeting's time zone id.
/// </summary>
public record Meeting(
    [property: JsonPropertyName("uuid")] string Uuid,
    [property: JsonPropertyName("topic")] string Topic,
    [property: JsonPropertyName("agenda")] string? Agenda,
    [property: JsonPropertyName("start_time")] DateTime? StartTime,
    [property: JsonPropertyName("duration")] int Duration,
    [property: JsonPropertyName("timezone")] string Timezone);

public record MeetingsPage(
    [property: JsonPropertyName("meetings")] Meeting[]? Meetings,
    [property: JsonPropertyName("next_page_token")] string? NextPageToken);

/// <summary>
/// Zoom's API, called with the user's access token.
/// </summary>
public class DataAccessApi(IHttpClientFactory httpClientFactory, GlobalAppSettings appSettings)
{
    /// <summary>
    /// All meetings of the signed-in user, page after page.
    /// </summary>
    public async Task<Meeting[]> GetMeetings(string accessToken)
    {
        var meetings = new List<Meeting>();
        string? nextPageToken = null;
        do
        {
            var url = appSettings.GetSnapshot().GetZoomApiUrl() + "/v2/users/me/meetings?page_size=300" +
                      (string.IsNullOrEmpty(nextPageToken) ? "" : "&next_page_token=" + HttpUtility.UrlEncode(nextPageToken));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var httpClient = httpClientFactory.CreateClient();
            var response = await httpClient.SendAsync(request, CancellationToken.None).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Could not fetch Zoom meetings. \nStatus Code: {response.StatusCode}. " +
                                    $"\nContent: {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}");
            }

            var page = await response.Content.ReadFromJsonAsync<MeetingsPage>().ConfigureAwait(false);
            meetings.AddRange(page?.Meetings ?? []);
            nextPageToken = page?.NextPageToken;
        } while (!string.IsNullOrEmpty(nextPageToken));

        return meetings.ToArray();
    }
}

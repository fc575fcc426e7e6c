/*
 * Calls the WebCat HTTP service to fetch the category list and to look up categories for groups.
 * Each public method builds a request against the base URL from settings, or the constant when
 * that setting is null. It then goes through SendAsync, which adds the API key and application
 * header, sends the request with a factory-made client, and throws on any failure except 304 Not
 * Modified. GetCategoriesAsync uses the stored ETag for conditional requests, so the caller can
 * keep its current categories when nothing changed.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.SystemInformation;
using GetCategoriesResponseModel = Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.GetCategoriesResponseContent;
using GetGroupsResponseModel = Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.GetGroupsResponseContent;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;

public class WebCatClient
{
    /// <summary>
    /// The value for this header is built by GetServerVersionHeaderValue.
    /// </summary>
    public static readonly string ServerVersionHeaderName = "CyveTor-Env-Application";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly GlobalAppSettings _appSettings;
    private readonly IWebCatApiKeyProvider _webCatApiKeyProvider;

    /// <summary>
    /// Fallback base URL, used when automaticCategoryAssignment.webCatUrl is null.
    /// </summary>
    private const string Url = "https://webcat.example";

    public WebCatClient(IHttpClientFactory httpClientFactory, GlobalAppSettings appSettings,
        IWebCatApiKeyProvider webCatApiKeyProvider)
    {
        _httpClientFactory = httpClientFactory;
        _appSettings = appSettings;
        _webCatApiKeyProvider = webCatApiKeyProvider;
    }

    public async Task<GetCategoriesResponse?> GetCategoriesAsync(CancellationToken cancellationToken)
    {
        var url = _appSettings.GetSnapshot()
            .Get<string>("automaticCategoryAssignment.webCatUrl") ?? Url;

        var request = new HttpRequestMessage(HttpMethod.Get, $"{url}/categories");

        // With a stored ETag, the server can answer 304 instead of resending unchanged categories.
        var etag = _appSettings.GetSnapshot().GetAutomaticCategoriesETag();
        if (etag != null)
        {
            request.Headers.IfNoneMatch.Add(new System.Net.Http.Headers.EntityTagHeaderValue(etag));
        }

        using var response = await SendAsync(request, cancellationToken);
        // Null tells the caller its stored categories are still current; SendAsync passes 304
        // through instead of throwing.
        if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
        {
            return null;
        }

        var categories = await response.Content.ReadFromJsonAsync<GetCategoriesResponseModel>(cancellationToken)
            .ConfigureAwait(false)
                         ?? throw new InvalidOperationException("Invalid GetCategories response");

        // The new ETag is null when the response carries none, so the next call sends no
        // If-None-Match.
        return new GetCategoriesResponse(categories, response.Headers.ETag?.Tag);
    }

    public async IAsyncEnumerable<CategorizedGroupModel> GetGroupsAsync(GetGroupsRequestGroupModel[] groups,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var url = _appSettings.GetSnapshot()
                      .Get<string>("automaticCategoryAssignment.webCatUrl")
                  ?? Url;

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{url}/groups");
        request.Content = JsonContent.Create(new GetGroupsRequestContent(groups));

        using var response = await SendAsync(request, cancellationToken)
            .ConfigureAwait(false);

        var content = await response.Content.ReadFromJsonAsync<GetGroupsResponseModel>(cancellationToken)
                          .ConfigureAwait(false) ??
                      throw new InvalidOperationException("Invalid GetGroups response");

        // The whole response body is read before the first group is yielded, so results are not
        // streamed.
        foreach (var group in content.Groups)
        {
            yield return group;
        }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A null key stops the request with InvalidOperationException, and nothing is sent.
        var apiKey = await _webCatApiKeyProvider.GetAsync()
                     ?? throw new InvalidOperationException("Api key not set for webcat service");

        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("ApiKey", apiKey);

        // The header gets one value of the form "ApplicationName;ApplicationVersion".
        request.Headers.Add(ServerVersionHeaderName, GetServerVersionHeaderValue());

        using var httpClient = _httpClientFactory.CreateClient();

        var response = await httpClient.SendAsync(request, cancellationToken);

        // 304 must bypass EnsureSuccessStatusCode, which would otherwise throw for it.
        if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
        {
            return response;
        }

        // Throws HttpRequestException for any other status outside the 2xx range.
        response.EnsureSuccessStatusCode();

        return response;
    }

    private IEnumerable<string> GetServerVersionHeaderValue()
    {
        var systemInfo = SystemInfo.Current;
        yield return $"{systemInfo.ApplicationName};{systemInfo.ApplicationVersion}";
    }
}

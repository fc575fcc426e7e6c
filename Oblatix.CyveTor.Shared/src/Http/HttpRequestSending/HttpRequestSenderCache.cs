namespace Oblatix.CyveTor.Shared.Http.HttpRequestSending;

/// <summary>Gives the HTTP client for requests to outside services (from the IHttpClientFactory).</summary>
public class HttpRequestSenderCache
{
    public const string ClientName = "Oblatix.CyveTor.Shared.Http";

    private readonly IHttpClientFactory _httpClientFactory;

    public HttpRequestSenderCache(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public HttpClient Get() => _httpClientFactory.CreateClient(ClientName);
}

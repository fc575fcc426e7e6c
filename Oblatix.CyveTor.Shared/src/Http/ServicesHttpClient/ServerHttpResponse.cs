using System.Net;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Http.ServicesHttpClient;

/// <summary>
/// The answer of an outside service, read when constructed: its status, and its content as
/// <typeparamref name="T"/> (JSON content deserialized; for a string, plain text is taken as it is).
/// An unsuccessful status throws <see cref="HttpRequestException"/>.
/// </summary>
public class ServerHttpResponse<T>
{
    public ServerHttpResponse(HttpResponseMessage response)
    {
        StatusCode = response.StatusCode;
        using var reader = new StreamReader(response.Content.ReadAsStream());
        Content = reader.ReadToEnd();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"The service answered {(int)response.StatusCode} {response.ReasonPhrase}.", null, response.StatusCode);
        }

        Resource = Read(Content, response.Content.Headers.ContentType?.MediaType);
    }

    public HttpStatusCode StatusCode { get; }

    /// <summary>The content as text.</summary>
    public string Content { get; }

    public T? Resource { get; }

    private static T? Read(string content, string? mediaType)
    {
        if (string.IsNullOrEmpty(content))
        {
            return default;
        }

        var isJson = mediaType is not null && (mediaType.EndsWith("json", StringComparison.OrdinalIgnoreCase));
        if (typeof(T) == typeof(string))
        {
            if (isJson || content.TrimStart().StartsWith('"'))
            {
                try
                {
                    return JsonConvert.DeserializeObject<T>(content);
                }
                catch (JsonException)
                {
                }
            }

            return (T)(object)content.Trim();
        }

        return JsonConvert.DeserializeObject<T>(content);
    }
}

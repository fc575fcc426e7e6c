// Stand-in for the client part of ConnectWise's SDK (not the vendor's code): written from the ConnectWise PSA
// plugin's calls. Configuration holds the base address and the headers (Authorization) sent with every call;
// ApiClient sends JSON over HTTP and throws HttpRequestException for an answer that is not a success.
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Connectwise.Client;

public class Configuration
{
    public string BasePath { get; set; } = "";

    public IDictionary<string, string> DefaultHeaders { get; } = new Dictionary<string, string>();
}

public class ApiResponse<T>(T data)
{
    public T Data { get; } = data;
}

internal sealed class ApiClient(Configuration configuration)
{
    private static readonly HttpClient Http = new();

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Sends one call; the query's null values are left out.</summary>
    public async Task<ApiResponse<T>> SendAsync<T>(HttpMethod method, string path, string clientId,
        IEnumerable<(string Name, object? Value)>? query, object? body, CancellationToken cancellationToken)
    {
        var queryText = string.Join("&", (query ?? []).Where(q => q.Value is not null)
            .Select(q => $"{q.Name}={Uri.EscapeDataString(Convert.ToString(q.Value, System.Globalization.CultureInfo.InvariantCulture)!)}"));
        using var request = new HttpRequestMessage(method, configuration.BasePath + path + (queryText.Length > 0 ? "?" + queryText : ""));
        foreach (var (name, value) in configuration.DefaultHeaders)
            request.Headers.TryAddWithoutValidation(name, value);
        request.Headers.TryAddWithoutValidation("clientId", clientId);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Error calling {path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)}",
                null, response.StatusCode);
        }
        return new ApiResponse<T>(response.Content.Headers.ContentLength == 0 || typeof(T) == typeof(object)
            ? default!
            : (await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false))!);
    }

    public static (string, object?)[] ListQuery(string? conditions, string? orderBy, int? page, int? pageSize) =>
        [("conditions", conditions), ("orderBy", orderBy), ("page", page), ("pageSize", pageSize)];
}

using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.StoredRequests;

/// <summary>
/// A mediator request kept in the database to be run later (and again after a failure), e.g.
/// deleting screenshot files.
/// </summary>
public class StoredRequest
{
    public int Id { get; set; }
    public string RequestType { get; set; } = null!;
    public string Content { get; set; } = null!;
    public DateTime CreatedUtcTime { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }

    public static StoredRequest Create(object request) => new()
    {
        RequestType = request.GetType().AssemblyQualifiedName!,
        Content = JsonConvert.SerializeObject(request),
        CreatedUtcTime = TimeProviders.Clock.DateTimeUtcNow(),
    };

    public object GetRequest() =>
        JsonConvert.DeserializeObject(Content, Type.GetType(RequestType, throwOnError: true)!)
        ?? throw new InvalidOperationException($"Stored request {Id} has no content.");
}

using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.StoredRequests;

/// <summary>
/// A mediator request kept to be run later, in the background: its type and its JSON.
/// </summary>
public sealed record StoredRequest(string Id, string RequestType, string RequestJson, DateTime CreatedUtcTime)
{
    public static StoredRequest Create<TResponse>(IRequest<TResponse> request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var type = request.GetType();
        return new StoredRequest(
            Guid.NewGuid().ToString("N"),
            type.AssemblyQualifiedName ?? type.FullName!,
            JsonConvert.SerializeObject(request),
            DateTime.UtcNow);
    }

    /// <summary>
    /// The request again; throws when its type is no longer known.
    /// </summary>
    public object GetRequest()
    {
        var type = Type.GetType(RequestType, throwOnError: false)
                   ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(RequestType.Split(',')[0])).FirstOrDefault(t => t is not null)
                   ?? throw new InvalidOperationException("Unknown stored request type " + RequestType);
        return JsonConvert.DeserializeObject(RequestJson, type)
               ?? throw new InvalidOperationException("Empty stored request " + Id);
    }
}

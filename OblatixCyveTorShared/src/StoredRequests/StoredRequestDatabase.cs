using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.StoredRequests;

/// <summary>
/// Stored requests as documents of type "StoredRequest", numbered by the document sequence.
/// </summary>
public class StoredRequestDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public StoredRequestDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public void Configure()
    {
        _documentDatabase.Configure(DocumentConfiguration.Create<StoredRequest>()
            .SetDocumentType("StoredRequest")
            .SetId(r => r.Id, false));
    }

    public Task<StoredRequest> CreateAsync(StoredRequest request, CancellationToken cancellationToken) =>
        _documentDatabase.CreateAsync(request, cancellationToken);

    public async Task<StoredRequest[]> GetAllAsync(CancellationToken cancellationToken)
    {
        var result = new List<StoredRequest>();
        await foreach (var request in _documentDatabase.GetAsync<StoredRequest>(DocumentQuery.All, cancellationToken).ConfigureAwait(false))
            result.Add(request);
        return result.OrderBy(r => r.Id).ToArray();
    }

    public Task<StoredRequest> UpdateAsync(StoredRequest request, CancellationToken cancellationToken) =>
        _documentDatabase.UpdateAsync(request, cancellationToken);

    public Task<bool> DeleteAsync(StoredRequest request, CancellationToken cancellationToken) =>
        _documentDatabase.DeleteAsync(request, cancellationToken);
}

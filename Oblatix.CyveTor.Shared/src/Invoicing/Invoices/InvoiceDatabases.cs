using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>The invoices, one document each ("Invoice").</summary>
public class InvoiceDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public InvoiceDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public async Task<Invoice[]> GetAllAsync(CancellationToken cancellationToken = default) =>
        await _documentDatabase.GetAsync<Invoice>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public async Task<Invoice?> GetAsync(int id, CancellationToken cancellationToken = default) =>
        (await _documentDatabase.GetAsync<Invoice>(DocumentQuery.All.WithIds(id.ToString()), cancellationToken).ToArrayAsync(cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();

    /// <summary>Creates a new invoice (Id 0) or updates the stored one, and gives back the stored copy.</summary>
    public Task<Invoice> SaveAsync(Invoice invoice, CancellationToken cancellationToken = default)
    {
        var document = invoice with { UpdatedUtcTime = DateTime.UtcNow };
        return document.Id == 0
            ? _documentDatabase.CreateAsync(document, cancellationToken)
            : _documentDatabase.UpdateAsync(document, cancellationToken);
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken = default) =>
        _documentDatabase.DeleteAsync<Invoice>(DocumentQuery.All.WithIds(id.ToString()), cancellationToken);

    void IDocumentDatabase.Configure()
    {
        _documentDatabase.Configure(DocumentConfiguration.Create<Invoice>()
            .SetDocumentType("Invoice")
            .SetId(i => i.Id, serialize: false)
            .SetComputedTimestamp(i => i.Timestamp, _ => Guid.NewGuid().ToString("N"))
            .DoNotSerialize(i => i.Timestamp)
            .SetUpdatedUtcTime(i => i.UpdatedUtcTime)
            .SetUpdateDocumentMetadata((i, metadata) => i with { Id = int.Parse(metadata.Id), Timestamp = metadata.Timestamp }));
    }
}

/// <summary>The invoicing clients, one document each ("InvoicingClient").</summary>
public class InvoicingClientDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public InvoicingClientDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public async Task<InvoicingClient[]> GetAllAsync(CancellationToken cancellationToken = default) =>
        await _documentDatabase.GetAsync<InvoicingClient>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public async Task<InvoicingClient?> GetAsync(int id, CancellationToken cancellationToken = default) =>
        (await _documentDatabase.GetAsync<InvoicingClient>(DocumentQuery.All.WithIds(id.ToString()), cancellationToken).ToArrayAsync(cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();

    public Task<InvoicingClient> SaveAsync(InvoicingClient client, CancellationToken cancellationToken = default)
    {
        var document = client with { UpdatedUtcTime = DateTime.UtcNow };
        return document.Id == 0
            ? _documentDatabase.CreateAsync(document, cancellationToken)
            : _documentDatabase.UpdateAsync(document, cancellationToken);
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken = default) =>
        _documentDatabase.DeleteAsync<InvoicingClient>(DocumentQuery.All.WithIds(id.ToString()), cancellationToken);

    void IDocumentDatabase.Configure()
    {
        _documentDatabase.Configure(DocumentConfiguration.Create<InvoicingClient>()
            .SetDocumentType("InvoicingClient")
            .SetId(c => c.Id, serialize: false)
            .SetComputedTimestamp(c => c.Timestamp, _ => Guid.NewGuid().ToString("N"))
            .DoNotSerialize(c => c.Timestamp)
            .SetUpdatedUtcTime(c => c.UpdatedUtcTime)
            .SetUpdateDocumentMetadata((c, metadata) => c with { Id = int.Parse(metadata.Id), Timestamp = metadata.Timestamp }));
    }
}

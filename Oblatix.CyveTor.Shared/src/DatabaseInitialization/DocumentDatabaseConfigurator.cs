using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization;

/// <summary>
/// Configures every registered document store once, after the database is initialised.
/// </summary>
public class DocumentDatabaseConfigurator
{
    private readonly IEnumerable<IDocumentDatabase> _documentDatabases;
    private readonly object _syncRoot = new();
    private bool _configured;

    public DocumentDatabaseConfigurator(IEnumerable<IDocumentDatabase> documentDatabases)
    {
        _documentDatabases = documentDatabases;
    }

    public void EnsureConfigured()
    {
        lock (_syncRoot)
        {
            if (_configured)
                return;
            foreach (var documentDatabase in _documentDatabases.Distinct())
                documentDatabase.Configure();
            _configured = true;
        }
    }
}

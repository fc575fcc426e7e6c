using System.Data;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization;

/// <summary>
/// The server settings kept in the database: one "AppSettings" document per settings scope, whose
/// content is the scope's settings as JSON. Plugged into GlobalAppSettings as its writable source
/// (SetSourceUpdater); RefreshAsync reads them from the database.
/// </summary>
public class DatabaseSettingsSource : ISettingsSourceUpdater
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private Dictionary<string, SettingsDocument> _documents = new();

    public DatabaseSettingsSource(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
        _documentDatabase.Configure(DocumentConfiguration.Create<SettingsDocument>()
            .SetDocumentType("AppSettings")
            .SetComputedId(d => d.Scope)
            .DisableSequence()
            .SetComputedTimestamp(d => d.Timestamp, t => (RandomSequence.Parse(t) ?? RandomSequence.Zero).Next().Format())
            .SetContent(d => d.Settings)
            .SetUpdateDocumentMetadata((d, m) =>
            {
                d.Scope = m.Id;
                d.Timestamp = m.Timestamp;
                return d;
            }));
    }

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        var documents = new Dictionary<string, SettingsDocument>();
        await foreach (var document in _documentDatabase.GetAsync<SettingsDocument>(DocumentQuery.All, cancellationToken).ConfigureAwait(false))
            documents[document.Scope] = document;
        _documents = documents;
    }

    public DynamicSettings GetSettings(SettingsScope scope)
    {
        return _documents.TryGetValue(scope.ToString(), out var document) ? new DynamicSettings(document.Settings) : DynamicSettings.Empty;
    }

    /// <summary>
    /// Writes the scope's settings; when another server changed them since they were read, the
    /// settings are read again and the write is refused with DBConcurrencyException.
    /// </summary>
    public async Task SaveSettingsAsync(SettingsScope scope, DynamicSettings settings, CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var key = scope.ToString();
            var current = _documents.GetValueOrDefault(key);
            var documents = new Dictionary<string, SettingsDocument>(_documents);
            try
            {
                if (settings.IsEmpty)
                {
                    if (current != null)
                        await _documentDatabase.DeleteAsync(current, cancellationToken).ConfigureAwait(false);
                    documents.Remove(key);
                }
                else
                {
                    var document = new SettingsDocument { Scope = key, Settings = settings.Serialize(), Timestamp = current?.Timestamp };
                    documents[key] = current == null
                        ? await _documentDatabase.CreateAsync(document, cancellationToken).ConfigureAwait(false)
                        : await _documentDatabase.UpdateAsync(document, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (DBConcurrencyException)
            {
                await RefreshAsync(cancellationToken).ConfigureAwait(false);
                throw;
            }
            _documents = documents;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public class SettingsDocument
    {
        public string Scope { get; set; } = "";

        public string Settings { get; set; } = "{}";

        public string? Timestamp { get; set; }
    }
}

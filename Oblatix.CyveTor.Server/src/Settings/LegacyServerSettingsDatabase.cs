/*
 * Wraps a DocumentDatabase for the ServerSettings document. It reads the document, writes updates
 * back and registers the document's configuration through the explicit
 * IDocumentDatabase.Configure.
 */
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Settings;

public class LegacyServerSettingsDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
  public async Task<ServerSettings?> GetAsync(CancellationToken cancellationToken)
  {
    var query = documentDatabase.GetAsync<ServerSettings>(DocumentQuery.All, cancellationToken);
    // Yields null when no settings document is stored.
    var settings = await query.SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
    return settings;
  }
  
  public async Task UpdateAsync(ServerSettings settings, CancellationToken cancellationToken)
  {
    await documentDatabase.UpdateAsync(settings, cancellationToken).ConfigureAwait(false);
  }

  void IDocumentDatabase.Configure()
  {
    documentDatabase.Configure<ServerSettings>(DocumentConfiguration.Create<ServerSettings>());
  }
}

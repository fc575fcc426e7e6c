namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// A store built on the document database; Configure registers its document types and is called
/// once, by DocumentDatabaseConfigurator, after the database is initialised.
/// </summary>
public interface IDocumentDatabase
{
    void Configure();
}

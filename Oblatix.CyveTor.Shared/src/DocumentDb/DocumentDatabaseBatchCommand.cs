namespace Oblatix.CyveTor.Shared.DocumentDb;

public enum DocumentDatabaseBatchCommandType
{
    Create,
    Update,
    Delete
}

/// <summary>
/// One write of a batch that runs in a single transaction.
/// </summary>
public sealed record DocumentDatabaseBatchCommand<T>(T Document, DocumentDatabaseBatchCommandType Type);

public static class DocumentDatabaseBatchCommand
{
    public static DocumentDatabaseBatchCommand<T> Create<T>(T document) => new(document, DocumentDatabaseBatchCommandType.Create);

    public static DocumentDatabaseBatchCommand<T> Update<T>(T document) => new(document, DocumentDatabaseBatchCommandType.Update);

    public static DocumentDatabaseBatchCommand<T> Delete<T>(T document) => new(document, DocumentDatabaseBatchCommandType.Delete);
}

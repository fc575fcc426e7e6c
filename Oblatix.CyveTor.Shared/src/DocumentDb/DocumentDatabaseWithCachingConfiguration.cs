namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// How a cached store maps its objects (TEntity, keyed by TId) to the documents it stores (TDto).
/// </summary>
public sealed record DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDto>(
    DocumentConfiguration<TDto> DocumentConfiguration,
    Func<TDto, TEntity?> LoadDocument,
    Func<string, TId> ConvertIdFromString,
    Func<TEntity, TDto> ConvertToSerializableDocument,
    Func<TId, string?> ConvertIdToString,
    Func<TEntity, TId> GetId,
    Func<TEntity, RandomSequence?> GetTimestamp,
    Func<TEntity, DateTime> GetUpdatedUtcTime,
    TimeSpan ExpirationTimeFromLastRead)
    where TDto : class
    where TId : notnull;

public static class DocumentDatabaseWithCachingConfiguration
{
    public static DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDto> Create<TEntity, TId, TDto>(
        DocumentConfiguration<TDto> documentConfiguration,
        Func<TDto, TEntity?> loadDocument,
        Func<string, TId> convertIdFromString,
        Func<TEntity, TDto> convertToSerializableDocument,
        Func<TId, string?> convertIdToString,
        Func<TEntity, TId> getId,
        Func<TEntity, RandomSequence?> getTimestamp,
        Func<TEntity, DateTime> getUpdatedUtcTime,
        TimeSpan expirationTimeFromLastRead)
        where TDto : class
        where TId : notnull
        => new(documentConfiguration, loadDocument, convertIdFromString, convertToSerializableDocument, convertIdToString,
            getId, getTimestamp, getUpdatedUtcTime, expirationTimeFromLastRead);
}

namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// The stored columns of a document beside its content.
/// </summary>
public sealed record DocumentMetadata(
    string Id,
    string? Key,
    string? Index,
    string? Owner,
    string Timestamp,
    DateTime UpdatedUtcTime);

namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// Selects documents of one type; each filter that is set must match (ids, keys, indexes and
/// owners match any of the values given).
/// </summary>
public sealed record DocumentQuery(string[]? Ids, string[]? Keys, string[]? Indexes, string[]? Owners, string? Timestamp)
{
    public static readonly DocumentQuery All = new(null, null, null, null, null);

    public DocumentQuery WithIds(params string[] ids) => this with { Ids = ids };

    public DocumentQuery WithKeys(params string[] keys) => this with { Keys = keys };

    public DocumentQuery WithKey(string key) => this with { Keys = [key] };

    public DocumentQuery WithIndexes(params string[] indexes) => this with { Indexes = indexes };

    public DocumentQuery WithIndex(string index) => this with { Indexes = [index] };

    public DocumentQuery WithOwners(params string[] owners) => this with { Owners = owners };

    public DocumentQuery WithOwner(string owner) => this with { Owners = [owner] };

    public DocumentQuery WithTimestamp(string timestamp) => this with { Timestamp = timestamp };

    /// <summary>
    /// True when a filter has an empty list, so that no document can match.
    /// </summary>
    public bool MatchesNothing => Ids is { Length: 0 } || Keys is { Length: 0 } || Indexes is { Length: 0 } || Owners is { Length: 0 };
}

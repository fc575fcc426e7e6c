using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

namespace CyveTor.Server.Plugins.GitHub.DataAccess;

/// <summary>
/// The cached tag combinations of one user (OwnerId null when multitenancy is off).
/// </summary>
public record TagCombinationsCacheObject(int? OwnerId, StoredTagCombinations? TagCombinations);

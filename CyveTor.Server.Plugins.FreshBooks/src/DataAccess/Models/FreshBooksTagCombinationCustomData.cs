namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

/// <summary>
/// Provides FreshBooks tag combination custom data.
/// </summary>
/// <param name="ProjectId">Selected project ID of the tag combination.</param>
/// <param name="ServiceId">Selected service ID of the tag combination.</param>
/// <param name="UserIds">Selected user ID array of the tag combination.</param>
public record FreshBooksTagCombinationCustomData(int ProjectId, int? ServiceId, int[] UserIds);

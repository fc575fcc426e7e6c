/*
 * Response shapes for the WebCat groups endpoint, deserialized from JSON by
 * WebCatClient.GetGroupsAsync.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;

public record GetGroupsResponseContent(IReadOnlyList<CategorizedGroupModel> Groups);

public record CategorizedGroupModel(string Type, string Name, string OperatingSystem, int CategoryId,
    string? ProcessName);

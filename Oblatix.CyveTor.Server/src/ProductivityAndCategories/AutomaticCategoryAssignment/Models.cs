/*
 * Immutable records carry the data for automatic category assignment: report groups that still
 * lack a category, and the request and response shapes exchanged with a category web service,
 * where the fetched category list travels together with its ETag.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Reporting;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment
{
	public record UnassignedGroup(string GroupKey, ReportGroupType GroupType, int CommonGroupId);
}

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat
{
	public record AutomaticCategory(int Id, string Name, string TranslationKey, string ProductivityType);

	public record GetCategoriesResponse(GetCategoriesResponseContent Content, string ETag);

	public record GetCategoriesResponseContent(IReadOnlyList<CategoryModel> Categories);

	/// <summary>
	/// Four properties bind to fixed camelCase JSON names; Color has no attribute, so its JSON name
	/// depends on the serializer's settings.
	/// </summary>
	public record CategoryModel([property: JsonPropertyName("id")] int Id,
		[property: JsonPropertyName("name")] string Name,
		[property: JsonPropertyName("translationKey")] string TranslationKey,
		[property: JsonPropertyName("productivityType")] string ProductivityType,
		string Color);

	public record GetCategoriesResult(AutomaticCategory[] AutomaticCategories, string ETag)
	{
		/// <summary>
		/// Empty holds no categories and a null ETag.
		/// </summary>
		public static GetCategoriesResult Empty() => new GetCategoriesResult([], null);
	}

	public record GetGroupsRequestContent(IReadOnlyCollection<GetGroupsRequestGroupModel> Groups);

	public record GetGroupsRequestGroupModel(string Name, string Type, string OperatingSystem, string ProcessName);
}
